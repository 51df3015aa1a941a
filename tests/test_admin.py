import html
import re

import requests

from conftest import BASE, Page, PASSWORD, ROOT, USER


def test_login_sets_cookie_and_admin_needs_it(data_dir):
    session = requests.Session()
    wrong = Page(session, "log.aspx").post("LoginButton", user=USER, **{"pass": "wrong"})
    assert wrong.response.url.endswith("log.aspx") and "webspider" not in session.cookies
    assert requests.get(BASE + "admin2.aspx", allow_redirects=False).headers["Location"].endswith("log.aspx")
    forged = requests.get(BASE + "admin2.aspx", allow_redirects=False,
                          cookies={"webspider": "username=%s&pass=guess" % USER})
    assert forged.headers["Location"].endswith("log.aspx")
    empty = requests.get(BASE + "admin2.aspx", allow_redirects=False, cookies={"webspider": ""})
    assert empty.headers["Location"].endswith("log.aspx")
    right = Page(session, "log.aspx").post("LoginButton", user=USER, **{"pass": PASSWORD})
    assert right.response.url.endswith("admin2.aspx") and PASSWORD not in session.cookies["webspider"]
    assert right.response.history[0].status_code == 302


def test_overview_tree_of_hosts_databases_tables_and_spiders(db, admin):
    a = db.table("pages_a")
    b = db.table("pages_b", isa="u", mode="auto")
    c = db.table("pages_c", host="127.0.0.1", db="other")
    db.spider(7, "pages_a", comm="b", ismain="main")
    db.spider(8, "pages_a")
    page = admin().response.text
    assert page.count("[localhost]") == 1 and page.count("[127.0.0.1]") == 1
    assert page.count("db.gif>content") == 1 and "db.gif>other" in page
    for tid, table, mode in ((a, "pages_a", "manu"), (b, "pages_b", "auto"), (c, "pages_c", "manu")):
        assert "admin2.aspx?action=dotb&id=%d&mode=%s>" % (tid, mode) in page
        assert "%s(id:%d)" % (table, tid) in page
    assert page.count("yes.gif") == 2
    assert "action=dotid&id=7&mode=main><img border=0 src=sp.gif>7</a><b>&nbsp;&nbspmain" in page
    assert "action=dotid&id=8&mode=norm><img border=0 src=sp.gif>8</a><b>&nbsp;&nbspnorm" in page
    assert page.count("'st.gif'") == 1 and page.count("'stop.gif'") == 1


def spider_row(db, tid):
    return db.run("select comm,ismain,tb from tasktable where tid=?", tid)


def test_spider_commands(db, admin):
    db.table("pages_a")
    other = db.table("pages_b")
    db.spider(8, "pages_a")

    def command(value, **fields):
        return admin("admin2.aspx?action=dotid&id=8&mode=norm").post("bt1", dp1=value, **fields)

    assert "启动成功" in command("2").text and spider_row(db, 8) == [("b", "norm", "pages_a")]
    assert "停止成功" in command("1").text and spider_row(db, 8) == [("s", "norm", "pages_a")]
    assert "设置成功" in command("5").text and spider_row(db, 8) == [("s", "main", "pages_a")]
    assert "设置成功" in command("4").text and spider_row(db, 8) == [("s", "norm", "pages_a")]
    moved = command("0").post("bt2", tb1=str(other))
    assert "移动成功" in moved.text and spider_row(db, 8) == [("s", "norm", "pages_b")]
    assert "删除成功" in command("3").text and spider_row(db, 8) == []


def test_spider_command_refusals(db, admin):
    db.table("pages_a")
    db.spider(7, "pages_a", ismain="main")
    db.spider(8, "pages_a")
    main = "admin2.aspx?action=dotid&id=7&mode=main"
    assert "无法删除主spider" in admin(main).post("bt1", dp1="3").text and spider_row(db, 7)
    move = admin(main).post("bt1", dp1="0")
    assert "无法移动主spider" in move.text and 'disabled="disabled" id="bt2"' in move.response.text
    unknown = admin("admin2.aspx?action=dotid&id=8&mode=norm").post("bt1", dp1="0").post("bt2", tb1="999")
    assert "操作失败，没有此表。" in unknown.text and spider_row(db, 8) == [("s", "norm", "pages_a")]


def table_row(db, table_id):
    return db.run("select isa,mode,lastfill is not null,ltot,ord from datatable where id=?", table_id)


def content_tables(db, name="content"):
    return [r[0] for r in db.run("select name from sqlite_master where type='table' and name not like 'sqlite%'", db=name)]


def table_command(admin, table_id, value, mode="manu"):
    return admin("admin2.aspx?action=dotb&id=%d&mode=%s" % (table_id, mode)).post("bt3", dp2=value)


def test_table_commands(db, admin):
    a = db.table("pages_a", isa="u", mode="auto")
    db.spider(7, "pages_a", ismain="main")
    assert "启动表pages_a增量填充成功" in table_command(admin, a, "0").text
    assert table_row(db, a) == [("u", "auto", 1, 0, 0)]
    assert "设置表id:%d手动成功" % a in table_command(admin, a, "8", "auto").text
    assert table_row(db, a)[0][:2] == ("u", "manu") and spider_row(db, 7)[0][1] == "norm"
    assert "激活表id:%d成功" % a in table_command(admin, a, "4").text and table_row(db, a)[0][0] == "a"
    assert "灭活表id:%d成功" % a in table_command(admin, a, "3").text and table_row(db, a)[0][0] == "u"
    db.run("delete from tasktable")
    assert "删除pages_a成功" in table_command(admin, a, "6").text
    assert table_row(db, a) == [] and "pages_a" not in content_tables(db)


def test_table_command_refusals(db, admin):
    a = db.table("pages_a", isa="u", mode="auto")
    gone = db.table("pages_gone")
    db.run("drop table pages_gone", db="content")
    db.spider(7, "pages_a", ismain="main")
    db.spider(8, "pages_a")
    assert "无法激活设置为“自动”模式的数据表" in table_command(admin, a, "4", "auto").text
    assert "请移动本数据表下面的spider" in table_command(admin, a, "6").text and "pages_a" in content_tables(db)
    assert "操作失败 :" in table_command(admin, gone, "0").text
    auto = table_command(admin, gone, "7")
    assert "操作失败；系统中无此spider id" in auto.post("bt10", ltot="100", mainspider="99").text
    assert "操作失败；不能移动主spider" in table_command(admin, gone, "7").post("bt10", ltot="100", mainspider="7").text
    assert table_row(db, gone)[0][:2] == ("a", "manu")


def test_add_table_to_database(db, admin):
    a = db.table("pages_a")
    form = table_command(admin, a, "1")
    assert 'value="表名|全文目录名|全文目录路径"' in form.response.text
    form.post("bt4", tb2="pages_new|cat_new|/var/ft")
    assert "添加数据表成功" in form.text and "pages_new" in content_tables(db)
    assert db.run("select host,db,isa,mode from datatable where tablename='pages_new'") == [("localhost", "content", "u", "manu")]
    assert "pages_new(id:" in form.response.text


def test_add_database(db, admin):
    with open(ROOT + "/web/build_d.txt", encoding="utf-8") as f:
        build_d = f.read()
    form = admin().post("bt6")
    shown = re.search(r'<textarea[^>]*id="file">\r?\n?([^<]*)', form.response.text).group(1)
    assert html.unescape(shown) == build_d
    fields = dict(tb2="localhost|sa|shop|pw|pages_shop|cat_shop|/var/ft", file=build_d)
    assert "添加数据库成功" in form.post("bt5", **fields).text
    assert content_tables(db, "shop") == ["pages_shop"]
    assert db.run("select host,db,username,pass from datatable where tablename='pages_shop'") == [("localhost", "shop", "sa", "pw")]
    again = table_command(admin, db.run("select id from datatable")[0][0], "5")
    assert "already exists" in again.post("bt5", **fields).text


def test_add_spider_to_table(db, admin):
    a = db.table("pages_a")
    form = table_command(admin, a, "2")
    assert 'value="id"' in form.response.text and "操作失败" in form.post("bt11", spiderid="id").text
    assert db.run("select count(*) from tasktable") == [(0,)]
    assert "添加spider成功" in table_command(admin, a, "2").post("bt11", spiderid="9").text
    assert db.run("select host,db,tb,comm,ismain from tasktable where tid=9") == [("localhost", "content", "pages_a", "s", "norm")]


def test_auto_mode_makes_spider_main_on_table(db, admin):
    a = db.table("pages_a")
    db.table("pages_b")
    db.spider(9, "pages_b")
    table_command(admin, a, "7").post("bt10", ltot="1000", mainspider="9")
    assert table_row(db, a) == [("u", "auto", 0, 1000, 0)]
    assert spider_row(db, 9) == [("s", "main", "pages_a")]


def test_table_order(db, admin):
    a = db.table("pages_a")
    form = admin().post("bt7")
    assert "数据表id" in form.text and re.search(r"pages_a\s*\[活动\]", form.text)
    assert "设置成功" in form.post("bt8", tableid=str(a), tableorder="5").text
    assert table_row(db, a)[0][4] == 5
    refused = admin().post("bt7").post("bt8", tableid=str(a), tableorder="abc")
    assert "操作失败" in refused.text and table_row(db, a)[0][4] == 5


def test_table_statistics(db, admin):
    a = db.table("pages_a")
    db.run("update datatable set tot=42 where id=?", a)
    assert re.search(r"<tr><td>%d</td><td>pages_a</td><td>42</td></tr>" % a, admin().post("bt9").response.text)
