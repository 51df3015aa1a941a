import subprocess
import time

from conftest import ROOT


def test_spider_started_from_console_takes_up_its_own_list(db, admin):
    db.table("pages_a")
    db.spider(1, "pages_a")
    db.spider(2, "pages_a")
    for url, tid in (("http://one.example/", 1), ("http://two.example/", 1), ("http://other.example/", 2)):
        db.run("insert into list (url,tid,le) values (?,?,1)", url, tid)
    admin("admin2.aspx?action=dotid&id=1&mode=norm").post("bt1", dp1="2")
    spiders = [subprocess.Popen(["mono", "bin/spider.exe", tid], cwd=ROOT, stdout=subprocess.PIPE, text=True)
               for tid in ("1", "2")]
    try:
        lines = []
        deadline = time.time() + 60
        while time.time() < deadline and not (lines and "本轮保存" in lines[-1]):
            lines.append(spiders[0].stdout.readline())
    finally:
        for spider in spiders:
            spider.kill()
    crawled = [line for line in lines if "抓取失败" in line]
    assert len(crawled) == 2 and "http://one.example/" in crawled[0] and "http://two.example/" in crawled[1]
    assert all("StringDecoder" in line for line in crawled)
    assert "本轮保存 0 页" in lines[-1]
    assert spiders[1].stdout.read() == ""
