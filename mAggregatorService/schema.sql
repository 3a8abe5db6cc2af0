-- mAggregatorService's database, loaded by test.sh. refresh_rate is in minutes.
CREATE DATABASE IF NOT EXISTS mAggregatorService CHARACTER SET utf8mb4;
GRANT ALL PRIVILEGES ON mAggregatorService.* TO 'guest'@'localhost', 'guest'@'127.0.0.1';
USE mAggregatorService;
CREATE TABLE IF NOT EXISTS feeds (
  feed_id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  url VARCHAR(1024) NOT NULL,
  title VARCHAR(1024) NULL,
  description TEXT NULL,
  picture VARCHAR(1024) NULL,
  link VARCHAR(1024) NULL,
  language VARCHAR(32) NULL,
  copyright VARCHAR(1024) NULL,
  refresh_rate INT UNSIGNED NOT NULL DEFAULT 60,
  last_refresh DATETIME NULL,
  use_proxy SMALLINT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS articles (
  article_id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  feed_id INT UNSIGNED NOT NULL,
  date DATETIME NULL,
  title TEXT NULL,
  headline TEXT NULL,
  description MEDIUMTEXT NULL,
  link VARCHAR(1024) NOT NULL,
  comments VARCHAR(1024) NULL,
  author VARCHAR(1024) NULL,
  ts_article DATETIME NULL,
  KEY feed_link (feed_id, link(255))
);
