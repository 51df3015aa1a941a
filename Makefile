# Builds the site (web/bin/landelia.dll), the spider (bin/spider.exe) and the SQL Server stand-in
# (bin/sqlserver-stub.exe) with Mono's C# compiler; `make start` / `make stop` run the whole on this machine.
MCS = mcs -nologo -nowarn:618,168,219,414
DATA = data

SITE = landelia/admin2.aspx.cs landelia/LoginPage.cs landelia/ResultViewPage.cs landelia/SearchPage.cs landelia/SubmitSitePage.cs
SPIDER = landelia/Spider.cs landelia/PageCrawler.cs landelia/StringDecoder.cs

all: web/bin/landelia.dll bin/spider.exe bin/spider.exe.config bin/sqlserver-stub.exe

web/bin/landelia.dll: $(SITE)
	mkdir -p web/bin
	$(MCS) -target:library -out:$@ -r:System.Web -r:System.Data -r:System.Configuration $^

bin/spider.exe: $(SPIDER)
	mkdir -p bin
	$(MCS) -out:$@ -r:System.Data -r:System.Configuration $^

bin/spider.exe.config: landelia/spider.exe.config
	cp $< $@

bin/sqlserver-stub.exe: stubs/SqlServerStub.cs
	mkdir -p bin
	$(MCS) -out:$@ -r:System.Data -r:Mono.Data.Sqlite $^

start: all
	mkdir -p run
	mono bin/sqlserver-stub.exe $(DATA) sql/webspider.sql > run/sqlserver-stub.log 2>&1 & echo $$! > run/sqlserver-stub.pid
	MONO_IOMAP=all fastcgi-mono-server4 /applications=/:$(CURDIR)/web /socket=tcp:127.0.0.1:9000 > run/fastcgi.log 2>&1 & echo $$! > run/fastcgi.pid
	MONO_IOMAP=all nginx -p $(CURDIR)/ -c conf/nginx.conf

stop:
	-nginx -p $(CURDIR)/ -c conf/nginx.conf -s stop
	-kill `cat run/fastcgi.pid run/sqlserver-stub.pid`
	rm -f run/*.pid

test: all
	python3 -m pytest -q tests

.PHONY: all start stop test
