-- Tables that the CDR service writes to; load with: mysql -uroot < schema.sql
CREATE DATABASE IF NOT EXISTS ses_kayit_db CHARACTER SET utf8mb4;
USE ses_kayit_db;

CREATE TABLE IF NOT EXISTS cdr_logs (
    id INT AUTO_INCREMENT PRIMARY KEY,
    call_date DATETIME,
    caller_number VARCHAR(50),
    called_number VARCHAR(50),
    call_type VARCHAR(20),
    call_status VARCHAR(20),
    call_duration INT,
    subscriber_number VARCHAR(50),
    trunk_number VARCHAR(50),
    created_date DATETIME
);

CREATE TABLE IF NOT EXISTS wakeup_logs (
    id INT AUTO_INCREMENT PRIMARY KEY,
    subscriber_number VARCHAR(50),
    record_date DATETIME,
    wakeup_time TIME,
    status VARCHAR(20),
    raw_data TEXT,
    created_date DATETIME
);

CREATE TABLE IF NOT EXISTS emergency_call_logs (
    id INT AUTO_INCREMENT PRIMARY KEY,
    caller_subscriber VARCHAR(50),
    answered_subscriber VARCHAR(50),
    call_date DATETIME,
    raw_data TEXT,
    created_date DATETIME
);
