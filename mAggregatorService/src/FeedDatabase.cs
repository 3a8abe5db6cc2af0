using System;
using System.Collections.Generic;
using System.Text;
using MySql.Data.MySqlClient;

namespace mAggregatorService
{
    /// <summary>
    /// The feeds and articles tables (schema.sql). The connection is opened on first use, so a
    /// pass that finds nothing to do costs no round trip.
    /// </summary>
    public class FeedDatabase : IDisposable
    {
        private readonly MySqlConnection connection;
        private readonly Encoding textEncoding;

        public FeedDatabase(string connectionString, Encoding textEncoding)
        {
            this.connection = new MySqlConnection(connectionString);
            this.textEncoding = textEncoding;
        }

        private MySqlCommand Command(string sql)
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
                // Under REPEATABLE READ, SaveFeed's NOT EXISTS takes share locks on the index and
                // deadlocks concurrent save threads waiting for the AUTO-INC lock; READ COMMITTED reads without them.
                using (MySqlCommand isolation = new MySqlCommand("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED", connection))
                    isolation.ExecuteNonQuery();
            }
            return new MySqlCommand(sql, connection);
        }

        /// <summary>
        /// Text as the database's encoding holds it: characters it cannot hold are replaced.
        /// </summary>
        private string Text(string text)
        {
            return null == text ? null : textEncoding.GetString(textEncoding.GetBytes(text));
        }

        /// <summary>
        /// Feeds never refreshed, or whose last refresh is older than their refresh rate (minutes).
        /// </summary>
        public Feed[] GetOutdatedFeeds()
        {
            List<Feed> feeds = new List<Feed>();
            using (MySqlCommand command = Command(
                "SELECT * FROM feeds WHERE last_refresh IS NULL OR last_refresh < NOW() - INTERVAL refresh_rate MINUTE"))
            using (MySqlDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    feeds.Add(new Feed(reader));
            return feeds.ToArray();
        }

        /// <summary>
        /// Writes the feed's fields and marks it refreshed now.
        /// </summary>
        public void UpdateFeed(Feed feed)
        {
            using (MySqlCommand command = Command(
                "UPDATE feeds SET url = @url, title = @title, description = @description, picture = @picture, link = @link, " +
                "language = @language, copyright = @copyright, last_refresh = NOW() WHERE feed_id = @feed_id"))
            {
                command.Parameters.AddWithValue("@url", null == feed.Url ? null : feed.Url.ToString());
                command.Parameters.AddWithValue("@title", Text(feed.Title));
                command.Parameters.AddWithValue("@description", Text(feed.Description));
                command.Parameters.AddWithValue("@picture", null == feed.Picture ? null : feed.Picture.ToString());
                command.Parameters.AddWithValue("@link", null == feed.PictureLink ? null : feed.PictureLink.ToString());
                command.Parameters.AddWithValue("@language", Text(feed.Language));
                command.Parameters.AddWithValue("@copyright", Text(feed.Copyright));
                command.Parameters.AddWithValue("@feed_id", feed.FeedId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks the feed refreshed now.
        /// </summary>
        public void TouchFeed(long feedId)
        {
            using (MySqlCommand command = Command("UPDATE feeds SET last_refresh = NOW() WHERE feed_id = @feed_id"))
            {
                command.Parameters.AddWithValue("@feed_id", feedId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates the feed and writes the articles it does not hold yet under the same link.
        /// </summary>
        /// <returns>The number of articles written.</returns>
        public int SaveFeed(Feed feed)
        {
            UpdateFeed(feed);
            int written = 0;
            foreach (Article article in feed.Articles)
            {
                using (MySqlCommand command = Command(
                    "INSERT INTO articles (feed_id, date, title, headline, description, link, comments, author, ts_article) " +
                    "SELECT @feed_id, @date, @title, @headline, @description, @link, @comments, @author, @ts_article FROM DUAL " +
                    "WHERE NOT EXISTS (SELECT 1 FROM articles WHERE feed_id = @feed_id AND link = @link)"))
                {
                    command.Parameters.AddWithValue("@feed_id", feed.FeedId);
                    command.Parameters.AddWithValue("@date", article.Date);
                    command.Parameters.AddWithValue("@title", Text(article.Title));
                    command.Parameters.AddWithValue("@headline", Text(article.Headline));
                    command.Parameters.AddWithValue("@description", Text(article.Description));
                    command.Parameters.AddWithValue("@link", article.Link.ToString());
                    command.Parameters.AddWithValue("@comments", Text(article.Comments));
                    command.Parameters.AddWithValue("@author", Text(article.Author));
                    command.Parameters.AddWithValue("@ts_article", article.LoadDate);
                    written += command.ExecuteNonQuery();
                }
            }
            return written;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
