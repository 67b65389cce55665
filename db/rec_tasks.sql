-- rec_tasks：裁判端（RecCtrlService）读写的录像任务表
CREATE TABLE IF NOT EXISTS rec_tasks (
  id              INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
  block           VARCHAR(32)  NOT NULL DEFAULT 'live',
  match_code      VARCHAR(64)  NOT NULL DEFAULT '',
  court           INT          NOT NULL DEFAULT 0,
  action          VARCHAR(32)  NOT NULL DEFAULT 'idle',
  status          VARCHAR(32)  NOT NULL DEFAULT '',
  upload_to       VARCHAR(32)  NOT NULL DEFAULT 'cos',
  upload_type     VARCHAR(64)  NOT NULL DEFAULT 'video,image',
  issued_by       VARCHAR(64)  NULL,
  note            VARCHAR(255) NULL,
  session_cmd     VARCHAR(255) NULL,
  session_seq     INT          NOT NULL DEFAULT 0,
  phone_heartbeat VARCHAR(64)  NULL,
  online          VARCHAR(16)  NULL,
  venue_id        INT          NULL,
  updated_at      DATETIME     NULL
) DEFAULT CHARSET=utf8mb4;
