-- mVideoEncoderService's database, loaded by test.sh. The schedule's columns stand in the order
-- ScheduleTableAdapter.retrieveRow reads them.
CREATE DATABASE IF NOT EXISTS mVideoEncoderService CHARACTER SET utf8mb4;
GRANT ALL PRIVILEGES ON mVideoEncoderService.* TO 'guest'@'localhost', 'guest'@'127.0.0.1';
USE mVideoEncoderService;
CREATE TABLE IF NOT EXISTS satellites (
  number INT NOT NULL PRIMARY KEY,
  group_id INT NOT NULL
);
CREATE TABLE IF NOT EXISTS schedule (
  schedule_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  date DATETIME NOT NULL,
  length TIME NOT NULL,
  title VARCHAR(255) NULL,
  description TEXT NULL,
  channel_number INT NOT NULL,
  channel_group_id INT NOT NULL,
  channel_type_id INT NOT NULL DEFAULT 1,
  capture_status VARCHAR(16) NOT NULL DEFAULT 'Waiting',
  capture_filename VARCHAR(255) NULL,
  session INT NOT NULL DEFAULT -1
);
