/*
 * Crawls web pages breadth-first from a start URL, keeps each page's URL, stripped text and title
 * in an in-memory table, and then writes those rows to a SQL Server database. Crawl opens the
 * connection, builds the link and result tables, and downloads the start page. It then runs
 * PageContent through ExtractLinks, ExtractTitle and StripMarkup in that order. CrawlLinks walks
 * LinkTable, which grows while it is read, and repeats the same steps for each queued page.
 * PageContent, BaseUrl, Title and LinkCount are shared fields overwritten for every page, so each
 * helper depends on the earlier steps having run on the current page. The timeout, skip paths,
 * page limit, database settings and per-thread insert counters come from static members of Spider.
 */
namespace landelia
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;
    using System.Text.RegularExpressions;

    public class PageCrawler
    {
        /// <summary>
        /// Holds the page currently being processed. DownloadPage fills it lowercased, and
        /// StripMarkup later replaces it with the extracted text.
        /// </summary>
        public string PageContent;
        /// <summary>
        /// With MaxDepth 3, links from the start page get level 1. Level-1 pages are crawled and
        /// add level-2 links. Level-2 pages are crawled but not scanned, so no level-3 link is ever
        /// queued.
        /// </summary>
        public int MaxDepth;
        /// <summary>
        /// Directory-style URL of the current page from GetBaseUrl. It must be set before
        /// ExtractLinks so relative links resolve against the right page.
        /// </summary>
        public string BaseUrl;
        /// <summary>
        /// Opened in Crawl and disposed at the end of both its success path and its
        /// empty-start-page path.
        /// </summary>
        public SqlConnection Connection;
        /// <summary>
        /// Index into Spider.WorkerResults; it is also printed in console messages.
        /// </summary>
        public int ThreadId;
        public string Title;
        /// <summary>
        /// Counts only rows actually added to LinkTable, so it always equals LinkTable.Rows.Count.
        /// CrawlLinks depends on this to index rows safely.
        /// </summary>
        public int LinkCount;
        public string StartUrl;
        /// <summary>
        /// Work queue of discovered links. Its URL column is unique, so adding a duplicate throws
        /// and that link is dropped.
        /// </summary>
        public DataTable LinkTable;
        /// <summary>
        /// One row per successfully downloaded page. Crawl writes these rows to the database after
        /// crawling ends.
        /// </summary>
        public DataTable ResultTable;

        /// <summary>
        /// Only stores settings. The tables and connection are created in Crawl, so the other
        /// methods need Crawl to have run first.
        /// </summary>
        public PageCrawler(string startUrl, int maxDepth, int threadId)
        {
            this.LinkCount = 0;
            this.BaseUrl = "";
            this.StartUrl = startUrl;
            this.MaxDepth = maxDepth;
            this.ThreadId = threadId;
        }

        /// <summary>
        /// Finds link candidates in PageContent by regex and reads a named group from each match.
        /// Each kept link is resolved to an absolute URL against BaseUrl and queued with depth
        /// level + 1.
        /// </summary>
        public void ExtractLinks(int level)
        {
            Regex regex = new Regex(string.Intern(StringDecoder.Decode("", 1432214357)), RegexOptions.Compiled);
            MatchCollection matches = regex.Matches(this.PageContent);
            for (int index = 0; index < matches.Count; index++)
            {
                // The try sits inside the loop, so a failing match, such as a duplicate URL, skips
                // only that link and scanning continues.
                try
                {
                    DataRow linkRow = this.LinkTable.NewRow();
                    string link = matches[index].Groups[string.Intern(StringDecoder.Decode("", 1499180940))].Value;
                    // Empty captures and one specific value are ignored entirely.
                    if (link != "" && link != string.Intern(StringDecoder.Decode("", 1411402049)))
                    {
                        // Substring(0, 7) would throw on shorter strings, so short links are
                        // always treated as relative.
                        if (link.Length < 7)
                        {
                            link = this.ResolveUrl(this.BaseUrl, link);
                        }
                        else
                        {
                            string prefix = link.Substring(0, 7);
                            // A link is left unresolved only when its first seven characters equal
                            // one fixed prefix.
                            if (prefix != string.Intern(StringDecoder.Decode("", 217683633)))
                            {
                                link = this.ResolveUrl(this.BaseUrl, link);
                            }
                            // This test uses the prefix of the link before resolution, so a link
                            // whose first seven characters equal this second value is skipped even
                            // though it was resolved.
                            if (prefix == string.Intern(StringDecoder.Decode("", 281144282)))
                            {
                                continue;
                            }
                        }
                        linkRow[string.Intern(StringDecoder.Decode("", 559023260))] = link;
                        linkRow[string.Intern(StringDecoder.Decode("", 1607786994))] = level + 1;
                        // Rows.Add throws here for a duplicate URL. The increment below then does
                        // not run, which keeps LinkCount equal to the row count.
                        this.LinkTable.Rows.Add(linkRow);
                        this.LinkCount++;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Rewrites PageContent in place: one replacement, two regex deletions and one plain
        /// deletion, then keeps only a named group from every match of a final pattern. It discards
        /// the markup that ExtractLinks and ExtractTitle read, so it must run after them.
        /// </summary>
        public void StripMarkup()
        {
            this.PageContent = this.PageContent.Replace(string.Intern(StringDecoder.Decode("", 336582544)), string.Intern(StringDecoder.Decode("", 554492709)));
            this.PageContent = Regex.Replace(this.PageContent, string.Intern(StringDecoder.Decode("", 359869976)), "", RegexOptions.Compiled);
            this.PageContent = this.PageContent.Replace(string.Intern(StringDecoder.Decode("", 1778206521)), "");
            // Singleline lets the dot match newlines, so spans crossing line breaks are removed
            // whole.
            this.PageContent = Regex.Replace(this.PageContent, string.Intern(StringDecoder.Decode("", 1171006467)), "", RegexOptions.Compiled | RegexOptions.Singleline);
            Regex regex = new Regex(string.Intern(StringDecoder.Decode("", 1345004635)));
            MatchCollection matches = regex.Matches(this.PageContent);
            // The matches were already collected from the old text, so clearing the field here is
            // safe. If nothing matches, PageContent ends up empty.
            this.PageContent = "";
            for (int index = 0; index < matches.Count; index++)
            {
                this.PageContent += matches[index].Groups[string.Intern(StringDecoder.Decode("", 2071973697))].Value;
            }
        }

        /// <summary>
        /// Returns the URL of the folder containing the given URL. The path is treated as a file or
        /// as a folder by comparing where two markers last occur and whether a third is present.
        /// new Uri throws on a relative or malformed URL, and nothing here catches that.
        /// </summary>
        public string GetBaseUrl(string url)
        {
            bool isFolder;
            string result;
            int queryIndex = url.IndexOf(string.Intern(StringDecoder.Decode("", 962045634)));
            if (queryIndex != -1)
            {
                // Everything from the first occurrence of the marker onward is dropped before
                // parsing.
                url = url.Substring(0, queryIndex);
            }
            Uri uri = new Uri(url);
            string path = uri.AbsolutePath;
            if ((path.LastIndexOf(string.Intern(StringDecoder.Decode("", 1888624401))) >= path.LastIndexOf(string.Intern(StringDecoder.Decode("", 1409806639))) || path.IndexOf(string.Intern(StringDecoder.Decode("", 102674004))) != -1) && path != string.Intern(StringDecoder.Decode("", 280841806)))
            {
                isFolder = false;
            }
            else
            {
                isFolder = true;
            }
            if (isFolder)
            {
                // Appends a trailing character to a folder URL only when it does not already end
                // with it.
                if (url.LastIndexOf(string.Intern(StringDecoder.Decode("", 1606811193))) != url.Length - 1)
                {
                    result = url + string.Intern(StringDecoder.Decode("", 1874286527));
                }
                else
                {
                    result = url;
                }
            }
            else
            {
                // The + 1 keeps the final separator. If the separator is absent, LastIndexOf gives
                // -1 and the result is an empty string.
                result = url.Substring(0, url.LastIndexOf(string.Intern(StringDecoder.Decode("", 2138698919))) + 1);
            }
            return result;
        }

        /// <summary>
        /// Returns the lowercased body of the URL, or an empty string when the URL is filtered out,
        /// the fetch fails, or a redirect is rejected. Callers treat the empty string as failure.
        /// </summary>
        public string DownloadPage(string url)
        {
            string result;
            // IsCrawlableUrl returns strings rather than a bool. Only one specific value allows
            // the download.
            if (this.IsCrawlableUrl(url) != string.Intern(StringDecoder.Decode("", 703654660)))
            {
                return "";
            }
            string content = "";
            System.Net.WebResponse webResponse = null;
            try
            {
                Uri uri = new Uri(url);
                Console.WriteLine(url);
                System.Net.WebRequest webRequest = System.Net.WebRequest.Create(url);
                // WebRequest.Timeout is in milliseconds and applies to GetResponse.
                webRequest.Timeout = Spider.Timeout;
                webResponse = webRequest.GetResponse();
                // The body is accepted when the final response URI equals the requested one. It is
                // also accepted when the requested URL contains neither of two markers, even after
                // a redirect.
                if (uri.Equals(webResponse.ResponseUri) || (url.IndexOf(string.Intern(StringDecoder.Decode("", 269299936))) == -1 && url.IndexOf(string.Intern(StringDecoder.Decode("", 1354108234))) == -1))
                {
                    System.IO.Stream stream = webResponse.GetResponseStream();
                    // Encoding.Default decodes with the platform's default code page. The
                    // response's declared charset is not consulted.
                    System.IO.StreamReader streamReader = new System.IO.StreamReader(stream, System.Text.Encoding.Default);
                    content = streamReader.ReadToEnd();
                    webResponse.Close();
                    stream.Close();
                    streamReader.Close();
                    // Lowercasing here means every later regex and the stored text work on
                    // lowercase content.
                    content = content.ToLower();
                    result = content;
                }
                else
                {
                    Console.WriteLine(string.Intern(StringDecoder.Decode("", 558694837)), url, webResponse.ResponseUri);
                    result = "";
                }
            }
            catch
            {
                Console.WriteLine(string.Intern(StringDecoder.Decode("", 379130386)) + this.ThreadId + string.Intern(StringDecoder.Decode("", 1342557259)) + url);
                result = "";
            }
            finally
            {
                // Runs on every path, including exceptions thrown after GetResponse, so the
                // response is always released.
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Uses only the first match. It resets Title to empty when there is none, so a previous
        /// page's title never carries over.
        /// </summary>
        public void ExtractTitle()
        {
            Regex regex = new Regex(string.Intern(StringDecoder.Decode("", 94311226)), RegexOptions.Compiled);
            Match match = regex.Match(this.PageContent);
            if (match.Success)
            {
                this.Title = match.Groups[string.Intern(StringDecoder.Decode("", 1198325412))].Value;
            }
            else
            {
                this.Title = "";
            }
        }

        /// <summary>
        /// Decides whether a URL may be downloaded, returning one of several fixed strings, or an
        /// empty string for rejection. The checks run in order: a path ending in a certain
        /// character, then the skip list, then a path with no extension marker, then an extension
        /// found in an allowed list. Any parse error also gives an empty string.
        /// </summary>
        public string IsCrawlableUrl(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string path = uri.AbsolutePath;
                if (path.LastIndexOf(string.Intern(StringDecoder.Decode("", 1124652926))) == path.Length - 1)
                {
                    return string.Intern(StringDecoder.Decode("", 290512222));
                }
                // Spider.SkipPaths holds entries separated by '?'. IndexOf with an empty entry
                // returns 0, so an empty entry rejects every path.
                string[] excluded = Spider.SkipPaths.Split('?');
                for (int index = 0; index < excluded.Length; index++)
                {
                    if (path.IndexOf(excluded[index]) != -1)
                    {
                        Console.WriteLine(excluded[index]);
                        return "";
                    }
                }
                int dotIndex = path.LastIndexOf(string.Intern(StringDecoder.Decode("", 1344745904)));
                // The extension is capped at three characters. For a marker at index 10 in a
                // 15-character path, Math.Min(3, 4) = 3 characters are taken from index 11.
                string extension = dotIndex == -1 ? "" : path.Substring(dotIndex + 1, Math.Min(3, path.Length - dotIndex - 1));
                if (extension == "")
                {
                    return string.Intern(StringDecoder.Decode("", 1416185734));
                }
                string allowed = string.Intern(StringDecoder.Decode("", 236501871));
                // This is a substring search, so any fragment of the allowed list, even one
                // character, is accepted.
                if (allowed.IndexOf(extension) != -1)
                {
                    return string.Intern(StringDecoder.Decode("", 1640386157));
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Combines the two URLs with System.Uri's relative resolution. An absolute relativeUrl
        /// comes back unchanged, and any parse failure gives an empty string.
        /// </summary>
        public string ResolveUrl(string baseUrl, string relativeUrl)
        {
            string result;
            try
            {
                Uri baseUri = new Uri(baseUrl);
                Uri resolved = new Uri(baseUri, relativeUrl);
                result = resolved.ToString();
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Runs the whole job for one worker: connect, build the tables, crawl, write the results,
        /// then release everything. Connection.Open is not guarded, so a connection failure throws
        /// out of this method.
        /// </summary>
        public void Crawl()
        {
            string connectionString = string.Intern(StringDecoder.Decode("", 1648071121)) + Spider.Host
                + string.Intern(StringDecoder.Decode("", 764036546)) + Spider.Database
                + string.Intern(StringDecoder.Decode("", 341832474)) + Spider.UserName
                + string.Intern(StringDecoder.Decode("", 1603709807)) + Spider.Password
                + string.Intern(StringDecoder.Decode("", 866149114));
            this.Connection = new SqlConnection(connectionString);
            this.Connection.Open();
            this.LinkTable = new DataTable(string.Intern(StringDecoder.Decode("", 1569796078)));
            DataColumn urlColumn = new DataColumn();
            urlColumn.DataType = Type.GetType(string.Intern(StringDecoder.Decode("", 300945417)));
            urlColumn.ColumnName = string.Intern(StringDecoder.Decode("", 1220952229));
            // Enforcing uniqueness here is what makes duplicate links throw in ExtractLinks.
            urlColumn.Unique = true;
            this.LinkTable.Columns.Add(urlColumn);
            DataColumn levelColumn = new DataColumn();
            levelColumn.DataType = Type.GetType(string.Intern(StringDecoder.Decode("", 321449110)));
            levelColumn.ColumnName = string.Intern(StringDecoder.Decode("", 34243700));
            this.LinkTable.Columns.Add(levelColumn);
            this.ResultTable = new DataTable(string.Intern(StringDecoder.Decode("", 1566464831)));
            DataColumn pageUrlColumn = new DataColumn();
            pageUrlColumn.DataType = Type.GetType(string.Intern(StringDecoder.Decode("", 1097963053)));
            pageUrlColumn.ColumnName = string.Intern(StringDecoder.Decode("", 1874418032));
            this.ResultTable.Columns.Add(pageUrlColumn);
            DataColumn contentColumn = new DataColumn();
            contentColumn.DataType = Type.GetType(string.Intern(StringDecoder.Decode("", 1322641763)));
            contentColumn.ColumnName = string.Intern(StringDecoder.Decode("", 851809461));
            this.ResultTable.Columns.Add(contentColumn);
            DataColumn titleColumn = new DataColumn();
            titleColumn.DataType = Type.GetType(string.Intern(StringDecoder.Decode("", 820709520)));
            titleColumn.ColumnName = string.Intern(StringDecoder.Decode("", 877729950));
            this.ResultTable.Columns.Add(titleColumn);
            // The order below matters. BaseUrl must exist before ExtractLinks, and both
            // ExtractLinks and ExtractTitle must read the markup before StripMarkup removes it.
            this.PageContent = this.DownloadPage(this.StartUrl);
            if (this.PageContent == "")
            {
                Console.WriteLine(string.Intern(StringDecoder.Decode("", 1093503854)));
                this.Connection.Dispose();
                this.LinkTable.Clear();
                this.ResultTable.Clear();
            }
            else
            {
                this.BaseUrl = this.GetBaseUrl(this.StartUrl);
                this.ExtractLinks(0);
                this.ExtractTitle();
                this.StripMarkup();
                DataRow pageRow = this.ResultTable.NewRow();
                pageRow[string.Intern(StringDecoder.Decode("", 1346417629))] = this.StartUrl;
                pageRow[string.Intern(StringDecoder.Decode("", 1440999085))] = this.PageContent;
                pageRow[string.Intern(StringDecoder.Decode("", 795526280))] = this.Title;
                this.ResultTable.Rows.Add(pageRow);
                // Marks the start page row unchanged. Later rows stay Added, and the write loop
                // below iterates all rows regardless of state.
                this.ResultTable.AcceptChanges();
                this.CrawlLinks();
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = this.Connection;
                // Reset before writing, then raised once per successful insert, so it reports rows
                // written by this worker.
                Spider.WorkerResults[this.ThreadId] = 0;
                int rowNumber = 1;
                foreach (DataRow resultRow in this.ResultTable.Rows)
                {
                    try
                    {
                        // Only when IsMain equals a specific value does each row first go through
                        // this check against every table listed in Spider.TableNames, separated by
                        // '?'.
                        if (Spider.IsMain == string.Intern(StringDecoder.Decode("", 1142102113)))
                        {
                            string[] tables = Spider.TableNames.Split(new char[] { '?' });
                            for (int index = 0; index < tables.Length; index++)
                            {
                                string value = resultRow[string.Intern(StringDecoder.Decode("", 1011059046))].ToString().Replace(string.Intern(StringDecoder.Decode("", 1869933092)), string.Intern(StringDecoder.Decode("", 179892874)));
                                sqlCommand.CommandText = string.Intern(StringDecoder.Decode("", 265229735)) + tables[index] + string.Intern(StringDecoder.Decode("", 242271318)) + value + string.Intern(StringDecoder.Decode("", 1503650944));
                                // The cast requires ExecuteScalar to return an int. Any other
                                // result throws, and the catch below skips the row.
                                int count = (int)sqlCommand.ExecuteScalar();
                                sqlCommand.ExecuteNonQuery();
                                // An update runs only when the count is non-zero.
                                if (count != 0)
                                {
                                    string updateSql = string.Intern(StringDecoder.Decode("", 1382700697)) + tables[index] + string.Intern(StringDecoder.Decode("", 1487694299)) + value + string.Intern(StringDecoder.Decode("", 1973744210));
                                    Console.WriteLine(count + string.Intern(StringDecoder.Decode("", 2076302548)) + rowNumber);
                                    sqlCommand.CommandText = updateSql;
                                    sqlCommand.ExecuteNonQuery();
                                }
                                else
                                {
                                    Console.WriteLine(string.Intern(StringDecoder.Decode("", 1835471826)) + rowNumber);
                                }
                            }
                        }
                        // Builds the insert into Spider.TableName by concatenation, applying fixed
                        // replacements to each field value first.
                        sqlCommand.CommandText = string.Intern(StringDecoder.Decode("", 1469143124)) + Spider.TableName
                            + string.Intern(StringDecoder.Decode("", 240553280)) + resultRow[string.Intern(StringDecoder.Decode("", 645770093))].ToString().Replace(string.Intern(StringDecoder.Decode("", 1908325177)), string.Intern(StringDecoder.Decode("", 824615646)))
                            + string.Intern(StringDecoder.Decode("", 740662079)) + resultRow[string.Intern(StringDecoder.Decode("", 304490449))].ToString().Replace(string.Intern(StringDecoder.Decode("", 1837753502)), string.Intern(StringDecoder.Decode("", 1630186078))).Replace(string.Intern(StringDecoder.Decode("", 2095334473)), "").Replace(string.Intern(StringDecoder.Decode("", 1319864534)), string.Intern(StringDecoder.Decode("", 1139713653))).Replace(string.Intern(StringDecoder.Decode("", 1428650980)), string.Intern(StringDecoder.Decode("", 1615622874)))
                            + string.Intern(StringDecoder.Decode("", 919153110)) + resultRow[string.Intern(StringDecoder.Decode("", 346515951))].ToString().Replace(string.Intern(StringDecoder.Decode("", 303943406)), string.Intern(StringDecoder.Decode("", 1560265919)))
                            + string.Intern(StringDecoder.Decode("", 251242050));
                        sqlCommand.ExecuteNonQuery();
                        Spider.WorkerResults[this.ThreadId]++;
                        // Increments only after a successful insert, so it numbers written rows
                        // rather than row positions.
                        rowNumber++;
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged per row, and the loop moves on to the next row.
                        Console.WriteLine(ex.Message);
                    }
                }
                this.ResultTable.Clear();
                this.LinkTable.Clear();
                this.LinkTable.Dispose();
                this.ResultTable.Dispose();
                sqlCommand.Dispose();
                this.Connection.Dispose();
            }
        }

        /// <summary>
        /// Visits queued links in insertion order, which makes the crawl breadth-first. The bound
        /// LinkCount is reread on every pass, so links appended by ExtractLinks during the loop are
        /// visited later.
        /// </summary>
        public void CrawlLinks()
        {
            int crawled = 0;
            for (int index = 0; index < this.LinkCount; index++)
            {
                int level = int.Parse(this.LinkTable.Rows[index][string.Intern(StringDecoder.Decode("", 69768105))].ToString());
                // With MaxPages 10, the method returns once crawled reaches 9. Together with the
                // start page, that caps ResultTable at 10 rows. Only successful downloads count
                // toward the limit.
                if (crawled > Spider.MaxPages - 2)
                {
                    return;
                }
                // Links deeper than MaxDepth - 1 are skipped but stay in the table, and the loop
                // continues past them.
                if (level > this.MaxDepth - 1)
                {
                    continue;
                }
                string url = this.LinkTable.Rows[index][string.Intern(StringDecoder.Decode("", 942986433))].ToString();
                this.PageContent = this.DownloadPage(url);
                if (this.PageContent != "")
                {
                    this.BaseUrl = this.GetBaseUrl(url);
                    // Links are extracted only where their children, at level + 1, would still
                    // pass the depth check.
                    if (level <= this.MaxDepth - 2)
                    {
                        this.ExtractLinks(level);
                    }
                    this.ExtractTitle();
                    this.StripMarkup();
                    // The progress percentage uses integer division. LinkCount is at least 1
                    // inside this loop, so it cannot divide by zero.
                    Console.WriteLine(string.Intern(StringDecoder.Decode("", 844859877)) + this.ThreadId + string.Intern(StringDecoder.Decode("", 505969008)) + level
                        + string.Intern(StringDecoder.Decode("", 1900461147)) + index * 100 / this.LinkCount + string.Intern(StringDecoder.Decode("", 619383029)) + url);
                    DataRow pageRow = this.ResultTable.NewRow();
                    pageRow[string.Intern(StringDecoder.Decode("", 1423816933))] = url;
                    pageRow[string.Intern(StringDecoder.Decode("", 600919379))] = this.PageContent;
                    pageRow[string.Intern(StringDecoder.Decode("", 1327524760))] = this.Title;
                    this.ResultTable.Rows.Add(pageRow);
                    crawled++;
                    // Forces a collection after each page, so memory from the replaced page
                    // strings is reclaimed as the crawl goes.
                    GC.Collect();
                }
            }
        }
    }
}
