import html
import os
import re
import shutil
import sqlite3
import subprocess
import tempfile
import time

import pytest
import requests

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BASE = "http://127.0.0.1:8080/"
USER, PASSWORD = "admin", "landelia"  # web/web.config


@pytest.fixture(scope="session")
def data_dir():
    """The whole started as the README does (make start), on a data folder of its own."""
    data = tempfile.mkdtemp()
    subprocess.run(["make", "start", "DATA=" + data], cwd=ROOT, check=True)
    try:
        for _ in range(120):
            try:
                if requests.get(BASE + "log.aspx", timeout=30).status_code == 200:
                    break
            except requests.ConnectionError:
                pass
            time.sleep(0.5)
        yield data
    finally:
        subprocess.run(["make", "stop"], cwd=ROOT)
        shutil.rmtree(data)


def connections():
    """Open connections to the stand-in (port 1433): pages that close theirs reuse one pooled connection."""
    with open("/proc/net/tcp") as f:
        return sum(1 for line in f if line.split()[1].endswith(":0599") and line.split()[3] == "01")


class Db:
    """The stand-in's SQLite files: the tests put their own rows in and read what the pages left."""

    def __init__(self, data):
        self.data = data

    def run(self, sql, *args, db="webspider"):
        conn = sqlite3.connect(os.path.join(self.data, db + ".db"), timeout=30)
        try:
            rows = conn.execute(sql, args).fetchall()
            conn.commit()
            return rows
        finally:
            conn.close()

    def table(self, name, host="localhost", db="content", isa="a", mode="manu", rows=(), dt="2026-01-01 00:00:00"):
        """A content table (as the stand-in makes web/build_t.txt's), registered in datatable; returns its id."""
        self.run("drop table if exists " + name, db=db)
        self.run("create table %s (id integer primary key autoincrement, url text,"
                 " con text, tit text, dt text default (datetime('now','localtime'))) strict" % name, db=db)
        for row in rows:
            self.run("insert into %s (url,con,tit,dt) values (?,?,?,?)" % name, *row, db=db)
        self.run("insert into datatable (tablename,host,db,username,pass,isa,mode,dt) values (?,?,?,'sa','pw',?,?,?)",
                 name, host, db, isa, mode, dt)
        return self.run("select max(id) from datatable")[0][0]

    def spider(self, tid, table, comm="s", ismain="norm", host="localhost", db="content"):
        self.run("insert into tasktable (tid,host,db,username,pass,tb,comm,ismain) values (?,?,?,'sa','pw',?,?,?)",
                 tid, host, db, table, comm, ismain)


@pytest.fixture
def db(data_dir):
    d = Db(data_dir)
    for table in ("datatable", "tasktable", "list"):
        d.run("delete from " + table)
    return d


class Page:
    """One ASP.NET page as a browser holds it: GET, then postbacks with its hidden fields."""

    def __init__(self, session, path):
        self.session = session
        self.url = BASE + path
        self.response = session.get(self.url)

    def post(self, button, **fields):
        form = {m.group(1): html.unescape(m.group(2)) for m in
                re.finditer(r'<input type="hidden" name="(__\w+)" id="\w+" value="([^"]*)"', self.response.text)}
        form.update(fields)
        form[button] = "x"
        self.response = self.session.post(self.url, data=form)
        return self

    @property
    def text(self):
        return html.unescape(re.sub(r"<[^>]+>", " ", self.response.text)).replace("\xa0", " ")


@pytest.fixture
def admin(db):
    session = requests.Session()
    Page(session, "log.aspx").post("LoginButton", user=USER, **{"pass": PASSWORD})
    return lambda path="admin2.aspx": Page(session, path)
