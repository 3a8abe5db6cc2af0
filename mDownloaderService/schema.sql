-- mDownloaderService's database, loaded by test.sh.
CREATE DATABASE IF NOT EXISTS mDownloaderService CHARACTER SET utf8mb4;
GRANT ALL PRIVILEGES ON mDownloaderService.* TO 'guest'@'localhost', 'guest'@'127.0.0.1';
USE mDownloaderService;
CREATE TABLE IF NOT EXISTS ajax_calls (
  call_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  call_time DATETIME NOT NULL,
  user_id INT NULL
);
CREATE TABLE IF NOT EXISTS ajax_call_urls (
  call_id BIGINT NOT NULL,
  url_id BIGINT NOT NULL,
  url TEXT NOT NULL,
  method VARCHAR(8) NOT NULL,
  use_proxy VARCHAR(3) NOT NULL,
  post_fields TEXT NULL,
  http_code INT NULL,
  call_content LONGTEXT NULL,
  call_content_length BIGINT NULL,
  call_content_type VARCHAR(255) NULL,
  call_header TEXT NULL,
  call_error TEXT NULL,
  duration DOUBLE NULL,
  last_update TIMESTAMP NULL DEFAULT NULL ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (call_id, url_id)
);
