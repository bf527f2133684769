-- Databases, tables and users that DBHelper and dbFunctions.cs use.
CREATE DATABASE IF NOT EXISTS biometric_service;
CREATE DATABASE IF NOT EXISTS timemanagement;

USE biometric_service;

CREATE TABLE IF NOT EXISTS biometric_act_logs (
    id INT AUTO_INCREMENT PRIMARY KEY,
    action_done VARCHAR(255),
    date_time DATETIME
);

CREATE TABLE IF NOT EXISTS biometric_access_devices (
    device_id INT AUTO_INCREMENT PRIMARY KEY,
    device_name VARCHAR(100),
    device_ip VARCHAR(45),
    device_port INT,
    device_number INT
);

CREATE TABLE IF NOT EXISTS biometric_access_logs (
    id INT AUTO_INCREMENT PRIMARY KEY,
    device_id INT,
    user_number VARCHAR(20),
    verify_mode INT,
    in_out_mode INT,
    date_time DATETIME,
    work_code VARCHAR(20),
    fname VARCHAR(100),
    mname VARCHAR(100),
    lname VARCHAR(100)
);

CREATE TABLE IF NOT EXISTS biometric_access_logs_complete (
    id INT AUTO_INCREMENT PRIMARY KEY,
    device_id INT,
    user_number VARCHAR(20),
    verify_mode INT,
    in_out_mode INT,
    date_time DATETIME,
    work_code VARCHAR(20),
    transferred TINYINT,
    fname VARCHAR(100),
    mname VARCHAR(100),
    lname VARCHAR(100)
);

USE timemanagement;

CREATE TABLE IF NOT EXISTS users (
    emp_number VARCHAR(20),
    fn VARCHAR(100),
    mn VARCHAR(100),
    ln VARCHAR(100)
);

CREATE USER IF NOT EXISTS 'bio_user'@'127.0.0.1' IDENTIFIED BY '<password>';
CREATE USER IF NOT EXISTS 'bio_user'@'localhost' IDENTIFIED BY '<password>';
CREATE USER IF NOT EXISTS 'hr_user'@'127.0.0.1' IDENTIFIED BY '<password_2>';
CREATE USER IF NOT EXISTS 'hr_user'@'localhost' IDENTIFIED BY '<password_2>';
GRANT ALL ON biometric_service.* TO 'bio_user'@'127.0.0.1', 'bio_user'@'localhost';
GRANT ALL ON timemanagement.* TO 'hr_user'@'127.0.0.1', 'hr_user'@'localhost';
