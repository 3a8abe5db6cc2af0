/*
 * Tests the aggregator's feed parsing against documents served by a local HttpServer, its
 * FeedDatabase against the mAggregatorService MySQL database, and the whole service run under mono
 * together with its status console. Database tests insert their own feed rows through InsertFeed
 * and always remove them and their articles in a finally block, so rows left by other runs are
 * tolerated by checking with Contains rather than equality. Scalar runs any one-parameter
 * statement bound to @id, and it is used for both reads and deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using mAggregatorService;
using MySql.Data.MySqlClient;
using Xunit;

namespace Tests
{
    public class mAggregatorServiceTests
    {
        /// <summary>
        /// The utf8mb4 charset lets the four-byte emoji title in the service test be stored and
        /// read back intact.
        /// </summary>
        private const string ConnectionString = "server=127.0.0.1;port=3306;database=mAggregatorService;user=guest;password=;charset=utf8mb4;";

        /// <summary>
        /// Two items: the first has a link, a pubDate in GMT and an e-acute, the second has no link
        /// at all.
        /// </summary>
        private const string Rss2 = "<?xml version='1.0' encoding='utf-8'?><rss version='2.0'><channel><title>Rss Two</title><description>Second</description>" +
            "<image><url>http://127.0.0.1/pic.png</url><link>http://127.0.0.1/</link></image>" +
            "<item><title>First</title><link>http://127.0.0.1/a1</link><description>One \u00e9</description><pubDate>Sat, 07 Sep 2002 09:42:31 GMT</pubDate></item>" +
            "<item><title>No link</title><description>Two</description></item></channel></rss>";

        /// <summary>
        /// In RSS 1.0 the image and items sit beside the channel under rdf:RDF, not inside it, and
        /// the date comes from dc:date.
        /// </summary>
        private const string Rss1 = "<?xml version='1.0'?><rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#' xmlns='http://purl.org/rss/1.0/' xmlns:dc='http://purl.org/dc/elements/1.1/'>" +
            "<channel><title>Rss One</title><description>First</description></channel><image><url>http://127.0.0.1/one.png</url><link>http://127.0.0.1/one</link></image>" +
            "<item><title>R1</title><link>http://127.0.0.1/r1</link><description>D1</description><dc:date>2004-01-02T03:04:05Z</dc:date></item></rdf:RDF>";

        /// <summary>
        /// The first entry uses a rel='alternate' link, a summary and an updated time with a +01:00
        /// offset; the second uses a bare link, content and published.
        /// </summary>
        private const string Atom = "<?xml version='1.0' encoding='utf-8'?><feed xmlns='http://www.w3.org/2005/Atom'><title>Atom</title><subtitle>An atom</subtitle>" +
            "<logo>http://127.0.0.1/logo.png</logo><entry><title>E1</title><link rel='alternate' href='http://127.0.0.1/e1'/><summary>S1</summary><updated>2003-12-13T18:30:02+01:00</updated></entry>" +
            "<entry><title>E2</title><link href='http://127.0.0.1/e2'/><content>C2</content><published>2003-12-14T00:00:00Z</published></entry></feed>";

        /// <summary>
        /// The expected article count is picked from the text: Rss2 contains "No link" and Atom
        /// contains "E2", so both expect 2, and Rss1 expects 1. FeedId 5 is set before parsing so
        /// the test can check that it is copied onto each article.
        /// </summary>
        private static Feed Parse(HttpServer server, string path, string content, string contentType = "application/xml")
        {
            server.Add(path, contentType, content);
            Feed feed = new Feed();
            feed.FeedId = 5;
            Assert.Equal(content.Contains("No link") ? 2 : content.Contains("E2") ? 2 : 1, feed.ParseFeed(mWebDocument.httpGet(server.Url(path))));
            return feed;
        }

        [Fact]
        public void ParseFeedReadsRss2Rss1AndAtom()
        {
            using (HttpServer server = new HttpServer())
            {
                Feed rss2 = Parse(server, "/rss2", Rss2, "text/xml; charset=utf-8");
                Assert.Equal(new[] { "Rss Two", "Second", "http://127.0.0.1/pic.png", "http://127.0.0.1/" },
                    new[] { rss2.Title, rss2.Description, rss2.Picture.ToString(), rss2.PictureLink.ToString() });
                // The feed's Url comes from the address that was fetched, because none of the
                // documents state one.
                Assert.Equal(server.Url("/rss2"), rss2.Url.ToString());
                Assert.Equal("One \u00e9", rss2.Articles[0].Description);
                // The GMT time 09:42:31 keeps its clock value. DateTime equality compares ticks
                // only, so the Kind is not checked.
                Assert.Equal(new DateTime(2002, 9, 7, 9, 42, 31), rss2.Articles[0].Date);
                Assert.Equal(5, rss2.Articles[0].FeedId);
                // An item with no link element yields a null Link rather than an error.
                Assert.Null(rss2.Articles[1].Link);

                Feed rss1 = Parse(server, "/rss1", Rss1);
                Assert.Equal(new[] { "Rss One", "First", "http://127.0.0.1/one.png", "R1", "http://127.0.0.1/r1", "D1" },
                    new[] { rss1.Title, rss1.Description, rss1.Picture.ToString(), rss1.Articles[0].Title, rss1.Articles[0].Link.ToString(), rss1.Articles[0].Description });
                Assert.Equal(new DateTime(2004, 1, 2, 3, 4, 5), rss1.Articles[0].Date);

                Feed atom = Parse(server, "/atom", Atom, "application/atom+xml");
                Assert.Equal(new[] { "Atom", "An atom", "http://127.0.0.1/logo.png" }, new[] { atom.Title, atom.Description, atom.Picture.ToString() });
                Assert.Equal(new[] { "http://127.0.0.1/e1", "http://127.0.0.1/e2" }, atom.Articles.Select(a => a.Link.ToString()));
                Assert.Equal(new[] { "S1", "C2" }, atom.Articles.Select(a => a.Description));
                // 18:30:02 at +01:00 must come out as 17:30:02, so the offset is applied and the
                // date is normalised to UTC.
                Assert.Equal(new DateTime(2003, 12, 13, 17, 30, 2), atom.Articles[0].Date);

                // The bytes are Latin-1 and the media type is upper case, yet the e-acute must
                // still decode, so the charset has to be taken from this header or from the
                // rewritten XML declaration.
                server.Add("/upper", "TEXT/XML; charset=iso-8859-1", Encoding.GetEncoding("iso-8859-1").GetBytes(Rss2.Replace("utf-8", "iso-8859-1")));
                Feed upper = new Feed();
                upper.ParseFeed(mWebDocument.httpGet(server.Url("/upper")));
                Assert.Equal("One \u00e9", upper.Articles[0].Description);

                // A path the server doesn't serve has to end the fetch and parse in a
                // WebException.
                Assert.Throws<WebException>(() => new Feed().ParseFeed(mWebDocument.httpGet(server.Url("/missing"))));
            }
        }

        /// <summary>
        /// lastRefresh is spliced into the SQL as an expression (NULL, NOW() or NOW() minus two
        /// hours), while the url is bound as a parameter. Every test feed gets refresh_rate 60, and
        /// the method returns the new auto-increment feed_id.
        /// </summary>
        private static long InsertFeed(string url, string lastRefresh)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand("INSERT INTO feeds (url, refresh_rate, last_refresh) VALUES (@url, 60, " + lastRefresh + ")", connection);
                command.Parameters.AddWithValue("@url", url);
                command.ExecuteNonQuery();
                return command.LastInsertedId;
            }
        }

        /// <summary>
        /// A fresh connection per call means nothing depends on connection state left by an earlier
        /// call; ExecuteScalar returns DBNull for a NULL column.
        /// </summary>
        private static object Scalar(string sql, long feedId)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                command.Parameters.AddWithValue("@id", feedId);
                return command.ExecuteScalar();
            }
        }

        private static void DeleteFeeds(params long[] ids)
        {
            foreach (long id in ids)
            {
                // Articles are deleted before their feed row, so no article is left pointing at a
                // removed feed_id.
                Scalar("DELETE FROM articles WHERE feed_id = @id", id);
                Scalar("DELETE FROM feeds WHERE feed_id = @id", id);
            }
        }

        [Fact]
        public void FeedDatabaseSelectsOutdatedFeedsSavesNewArticlesOnceAndKeepsErrorText()
        {
            // With refresh_rate 60, a feed never refreshed and one refreshed two hours ago are
            // both due, and one refreshed just now is not.
            long never = InsertFeed("http://127.0.0.1/never", "NULL");
            long old = InsertFeed("http://127.0.0.1/old", "NOW() - INTERVAL 2 HOUR");
            long fresh = InsertFeed("http://127.0.0.1/fresh", "NOW()");
            try
            {
                using (FeedDatabase db = new FeedDatabase(ConnectionString, Encoding.UTF8))
                {
                    // Other feeds may already be due in the shared database, so only membership is
                    // checked.
                    long[] outdated = db.GetOutdatedFeeds().Select(f => f.FeedId).ToArray();
                    Assert.Contains(never, outdated);
                    Assert.Contains(old, outdated);
                    Assert.DoesNotContain(fresh, outdated);

                    Feed feed = db.GetOutdatedFeeds().Single(f => f.FeedId == never);
                    feed.Title = "Saved";
                    feed.Articles = new[] { "a", "b" }.Select(l => new Article { FeedId = never, Title = l, Description = l, Link = new Uri("http://127.0.0.1/" + l), Date = DateTime.UtcNow, LoadDate = DateTime.UtcNow }).ToArray();
                    // Both new articles count as saved, so the return value is the number of rows
                    // written.
                    Assert.Equal(2, db.SaveFeed(feed));
                    feed.Articles = feed.Articles.Concat(new[] { new Article { FeedId = never, Title = "c", Link = new Uri("http://127.0.0.1/c") } }).ToArray();
                    // Saving a and b again with a new c writes only c: articles already stored for
                    // the feed are skipped.
                    Assert.Equal(1, db.SaveFeed(feed));
                    Assert.Equal(3L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM articles WHERE feed_id = @id", never)));
                    Assert.Equal("Saved", Scalar("SELECT title FROM feeds WHERE feed_id = @id", never));
                    // A successful save records the refresh, which takes the feed out of the
                    // outdated list.
                    Assert.DoesNotContain(never, db.GetOutdatedFeeds().Select(f => f.FeedId));

                    Feed failed = db.GetOutdatedFeeds().Single(f => f.FeedId == old);
                    // A failed download is stored as an error text in the description, in the same
                    // shape the service writes.
                    failed.Description = "[mAggregator::WebExceptionHTTP NotFound";
                    db.UpdateFeed(failed);
                    Assert.Equal(failed.Description, Scalar("SELECT description FROM feeds WHERE feed_id = @id", old));
                    // UpdateFeed also counts as a refresh, so a failing feed is not retried until
                    // it is due again.
                    Assert.DoesNotContain(old, db.GetOutdatedFeeds().Select(f => f.FeedId));
                }
            }
            finally
            {
                DeleteFeeds(never, old, fresh);
            }
        }

        [Fact]
        public void SaveFeedDoesNotDeadlockAnotherSaveHoldingTheAutoIncrementLock()
        {
            long id = InsertFeed("http://127.0.0.1/locked", "NULL");
            try
            {
                using (FeedDatabase db = new FeedDatabase(ConnectionString, Encoding.UTF8))
                using (MySqlConnection other = new MySqlConnection(ConnectionString))
                {
                    // Another saver's INSERT ... SELECT writes link z, which gives it the table's AUTO-INC lock
                    // to the statement's end, then link b after a pause. SaveFeed writes link a meanwhile: a
                    // NOT EXISTS that share-locks the gap before z blocks b while SaveFeed waits for AUTO-INC: a deadlock.
                    other.Open();
                    // The derived table yields z and then b; SLEEP(3) runs only for b's row, so
                    // the statement stays open for about three seconds after z is written.
                    MySqlCommand insert = new MySqlCommand("INSERT INTO articles (feed_id, link) SELECT @id, link FROM " +
                        "(SELECT 'http://127.0.0.1/z' link UNION ALL SELECT 'http://127.0.0.1/b') l WHERE SLEEP(IF(link LIKE '%b', 3, 0)) = 0", other);
                    insert.Parameters.AddWithValue("@id", id);
                    // The insert runs on another thread so this test can act while it is still
                    // running.
                    Task<int> otherSave = Task.Run(() => insert.ExecuteNonQuery());
                    // Waiting for the other connection's server thread to show 'User sleep'
                    // ensures z is written and its lock is held before SaveFeed starts.
                    Assert.True(MonoProcess.Wait(() => Convert.ToInt64(Scalar("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE ID = @id AND STATE = 'User sleep'", other.ServerThread)) == 1));
                    Feed feed = new Feed { FeedId = id, Url = new Uri("http://127.0.0.1/locked"), Articles = new[] { new Article { FeedId = id, Link = new Uri("http://127.0.0.1/a") } } };
                    // SaveFeed must finish and report its one article without a deadlock error.
                    Assert.Equal(1, db.SaveFeed(feed));
                    // The other statement must also finish with both of its rows.
                    Assert.Equal(2, otherSave.Result);
                }
            }
            finally
            {
                DeleteFeeds(id);
            }
        }

        [Fact]
        public void TheServiceSavesAServedFeedsArticlesRecordsAFailedDownloadAndReportsItsCounters()
        {
            using (HttpServer server = new HttpServer())
            {
                // The same Rss2 document is served three ways: as is, re-encoded to Latin-1 with
                // an e-acute title, and as UTF-8 with an emoji title.
                server.Add("/feed", "application/rss+xml", Rss2);
                server.Add("/latin", "application/rss+xml; charset=iso-8859-1", Encoding.GetEncoding("iso-8859-1").GetBytes(Rss2.Replace("utf-8", "iso-8859-1").Replace("Rss Two", "\u00e9t\u00e9")));
                server.Add("/emoji", "application/rss+xml; charset=utf-8", Rss2.Replace("Rss Two", "\U0001F600"));
                long served = InsertFeed(server.Url("/feed"), "NULL");
                // Nothing is served at /gone, so this feed's download fails.
                long missing = InsertFeed(server.Url("/gone"), "NULL");
                long latin = InsertFeed(server.Url("/latin"), "NULL");
                long emoji = InsertFeed(server.Url("/emoji"), "NULL");
                try
                {
                    // The status console is started first so that its pipe is already listening
                    // when the service begins reporting.
                    using (MonoProcess status = new MonoProcess(MonoProcess.Exe("mAggregatorStatus", "mAggregatorStatus")))
                    using (MonoService service = new MonoService("mAggregatorService", "mAggregatorService"))
                    {
                        // The counters appear as padded lines, in the format checked by the status
                        // console tests.
                        Assert.True(status.WaitFor("SavedArticles       :"), status.Output);
                        Assert.True(status.WaitFor("ThreadDownload      :    20"), status.Output);
                        // Only one row is expected from the served feed's two items.
                        Assert.True(MonoProcess.Wait(() => Convert.ToInt64(Scalar("SELECT COUNT(*) FROM articles WHERE feed_id = @id", served)) == 1), service.EventLog);
                        Assert.Equal("Rss Two", Scalar("SELECT title FROM feeds WHERE feed_id = @id", served));
                        // The title must round-trip from Latin-1 bytes to a proper e-acute, and
                        // the emoji in the next line must survive as a four-byte character.
                        Assert.True(MonoProcess.Wait(() => "\u00e9t\u00e9".Equals(Scalar("SELECT title FROM feeds WHERE feed_id = @id", latin))), service.EventLog);
                        Assert.True(MonoProcess.Wait(() => "\U0001F600".Equals(Scalar("SELECT title FROM feeds WHERE feed_id = @id", emoji))), service.EventLog);
                        // The description is DBNull until the service writes the failure, so this
                        // waits for a string before checking its prefix.
                        Assert.True(MonoProcess.Wait(() => Scalar("SELECT description FROM feeds WHERE feed_id = @id", missing) is string), service.EventLog);
                        Assert.StartsWith("[mAggregator::WebException", (string)Scalar("SELECT description FROM feeds WHERE feed_id = @id", missing));
                        // The event log entry names the failed feed as Feed# followed by its id.
                        Assert.True(MonoProcess.Wait(() => service.EventLog.Contains("Feed#" + missing)), service.EventLog);
                    }
                }
                finally
                {
                    DeleteFeeds(served, missing, latin, emoji);
                }
            }
        }
    }
}
