import re
from urllib.parse import quote

import requests

from conftest import BASE, Page, connections


def search(session, keyword, opor="0"):
    """A new search from the form of index.htm."""
    return session.get(BASE + "se.aspx?keyword=%s&opor=%s&a=1" % (quote(keyword), opor))


def urls(response):
    return re.findall(r'<p><a href="([^"]+)">', response.text)


def test_search_and_or_over_active_tables_with_paging(db):
    db.table("pages_a", rows=[("http://a/1", "苹果 香蕉", "水果", "2026-01-03 10:00:00"),
                              ("http://a/2", "香蕉", "香蕉页", "2026-01-02 10:00:00")], dt="2026-02-02 00:00:00")
    db.table("pages_b", db="other", rows=[("http://b/%d" % i, "苹果 第%d页" % i, "b%d" % i, "2025-12-%02d" % (i + 1))
                                          for i in range(12)])
    db.table("pages_c", isa="u", rows=[("http://c/1", "苹果 香蕉", "灭活", "2026-01-01")])
    s = requests.Session()
    form = s.get(BASE).text
    assert all(f in form for f in ('action="se.aspx"', 'name="keyword"', 'name="opor"', 'name="a" value="1"'))
    both = search(s, "苹果 香蕉")
    assert urls(both) == ["http://a/1"] and "预计一共有<b>2个结果</b>" in both.text
    either = search(s, "苹果 香蕉", opor="1")
    assert urls(either)[:2] == ["http://a/1", "http://a/2"] and len(urls(either)) == 10
    assert "http://c/1" not in either.text
    first = search(s, "苹果")
    next_link = re.search(r"<a href='(se\.aspx\?[^']+)'>下一页</a>", first.text).group(1)
    second = s.get(BASE + next_link)
    assert set(urls(first)).isdisjoint(urls(second)) and len(urls(first) + urls(second)) == 13
    assert "'>1</a>" in second.text and "'>2</a>" in second.text  # pages visited in this session


def test_search_filter_words_no_active_table_and_failing_table(db):
    s = requests.Session()
    assert search(s, "苹果").text.strip() == "没有活动的数据表"
    db.table("pages_a", rows=[("http://a/1", "苹果 汁", "汁", "2026-01-03")])
    filtered = search(s, "苹果的")
    assert "'的'的使用过于频繁，已被忽略" in filtered.text and urls(filtered) == ["http://a/1"]
    db.table("pages_gone")
    db.run("drop table pages_gone", db="content")
    failed = search(s, "苹果")
    assert failed.url == BASE + "error.htm" and "搜索出错" in failed.text


def test_stored_copy_highlights_keywords(db):
    db.table("pages_a", rows=[("http://a/1", "红苹果和青苹果", "苹果大全", "2026-01-03 10:00:00")])
    s = requests.Session()
    link = re.search(r'href="(view\.aspx\?[^"]+)"', search(s, "苹果").text).group(1)
    before = connections()
    for _ in range(10):
        page = s.get(BASE + link.replace("&amp;", "&")).text
    assert connections() - before <= 2
    mark = "<font color=#e10900 style='BACKGROUND-COLOR: #8888ff' >苹果</font>"
    assert "<h3>%s大全</h3>" % mark in page and "2026-01-03 10:00:00" in page
    assert "红%s和青%s" % (mark, mark) in page


def submit(session, url, depth="1", auth=""):
    form = Page(session, "addsite.aspx" + ("?auth=" + auth if auth else "")).post("enableButton")
    assert 'value="http://"' in form.response.text
    return form.post("addButton", url=url, taskDropdown=depth).text


def test_submit_site_goes_to_spider_with_fewest_urls(db):
    db.table("pages_a")
    db.spider(1, "pages_a")
    db.spider(2, "pages_a")
    db.run("insert into list (url,tid,le) values ('http://old/',1,1)")
    s = requests.Session()
    before = connections()
    for _ in range(10):
        s.get(BASE + "addsite.aspx")
    assert connections() - before <= 2
    assert "您的网站已添加入本程序的搜索序列。" in submit(s, "http://new.example/", "2")
    assert db.run("select tid,le from list where url='http://new.example/'") == [(2, 2)]
    assert "webspider_addsite" in s.cookies


def test_submit_site_refusals(db):
    s = requests.Session()
    assert s.get(BASE + "addsite.aspx").text.strip() == "站点准备中,spider未设置。"
    db.table("pages_a")
    db.spider(1, "pages_a")
    assert "您的网站已添加入本程序的搜索序列。" in submit(s, "http://new.example/")
    assert "登录站点暂时停止。请稍后再试" in submit(s, "http://other.example/")
    assert "您的网站已添加入本程序的搜索序列" in submit(s, "http://new.example/", auth="addsite-admin")
    assert "登录站点暂时停止。请稍后再试" in submit(s, "http://other.example/", auth="wrong")
    assert "(1)" in submit(s, "http://other.example/", auth="addsite-admin")
    assert db.run("select url from list order by url") == [("http://new.example/",), ("http://other.example/",)]
