/*
 * Reads and writes biometric attendance data through one DBConnection held for the object's
 * lifetime, using ODBC commands with ? placeholders. It looks up user names, records action
 * keywords and lists devices. It inserts log rows into a main table, and into
 * biometric_access_logs_complete with transferred set to 0. Retrieve_Sorted_List reads those
 * untransferred rows, thins out each user's closely spaced punches, then calls
 * Set_Transferred_Logs so the same rows are not read again. Each public method catches every
 * exception and returns false or whatever result it had built so far, and Dispose has an empty
 * body.
 */
using System;
using System.Collections.Generic;
using DatabaseConnection;
using System.Data;
using System.Data.Odbc;

namespace Service_Application.Class
{
    class dbFunctions: IDisposable
    {
        #region variables and required resources
        
        /// <summary>
        /// Created in the constructor and used by every query method; nothing in this class closes
        /// or replaces it.
        /// </summary>
        private DBConnection dbConnection;

        #endregion

        #region constructors methods

        public dbFunctions()
        {
            dbConnection = new DBConnection();
        }

        #endregion

        #region my methods

        /// <summary>
        /// Returns the number and names of the user whose emp_number ends with the given number, or
        /// that number with empty names when no row matches.
        /// </summary>
        public Bio_Logs_Info Get_User_Fullname(string user_number)
        {
            Bio_Logs_Info result = new Bio_Logs_Info();
            string padded_number;
            int diff;

            try
            {
                // Numbers below 9000 are left-padded with zeros to six characters, so "123"
                // becomes "000123"; numbers from 9000 up, and text already six or more long, stay
                // as given. Non-numeric text throws here and ends in the catch.
                if (Convert.ToInt32(user_number) < 9000)
                {
                    padded_number = user_number;
                    diff = 6 - padded_number.Length;
                    for (int x = 0; x < diff; x++)
                    {
                        padded_number = "0" + padded_number;
                    }
                    user_number = padded_number;
                }

                string query = "SELECT emp_number,fn,mn,ln FROM users WHERE emp_number LIKE ?";
                OdbcCommand command = new OdbcCommand(query);
                // The leading % makes this a suffix match against emp_number rather than an exact
                // comparison.
                command.Parameters.Add("emp_number", OdbcType.VarChar).Value = "%" + user_number;
                DataTable table = dbConnection.DAL_RetrieveData_2(command);
                int num_rows = table.Rows.Count;

                if (num_rows > 0)
                {
                    // When several rows match, each one replaces the previous result, so the last
                    // row returned wins.
                    foreach (DataRow row in table.Rows)
                    {
                        result = new Bio_Logs_Info
                        {
                            user_number = row["emp_number"].ToString(),
                            fname = row["fn"].ToString(),
                            mname = row["mn"].ToString(),
                            lname = row["ln"].ToString()
                        };
                    }
                }
                else
                {
                    result = new Bio_Logs_Info
                        {
                            user_number = user_number,
                            fname = "",
                            mname = "",
                            lname = ""
                        };
                }

                return result;
            }
            catch
            {
                // Reached on a conversion or query failure; returns the empty Bio_Logs_Info made
                // at the start.
                return result;
            }
        }

        public bool Logs_Action(string Action_Keyword)
        {
            try
            {
                // The first column gets null and the third gets the database's NOW(), so the
                // statement depends on the table's column order.
                string query = "INSERT biometric_act_logs VALUES (null,?,NOW())";
                OdbcCommand command = new OdbcCommand(query);
                command.Parameters.Add("action_done", OdbcType.VarChar).Value = Action_Keyword;
                return dbConnection.DAL_ExecuteQuery(command);
            }
            catch
            {
                return false;
            }
        }

        public List<Bio_Communication> Retrieve_Devices()
        {
            List<Bio_Communication> result = new List<Bio_Communication>();

            try
            {
                string query = "SELECT * FROM biometric_access_devices";
                OdbcCommand command = new OdbcCommand(query);
                DataTable table = dbConnection.DAL_RetrieveData(command);
                foreach (DataRow row in table.Rows)
                {
                    // A field that int.Parse rejects stops the loop, and the catch then returns
                    // only the devices added before it.
                    result.Add(new Bio_Communication
                    {
                        device_id = int.Parse(row["device_id"].ToString()),
                        device_ip = row["device_ip"].ToString(),
                        device_name = row["device_name"].ToString(),
                        device_number = int.Parse(row["device_number"].ToString()),
                        device_port = int.Parse(row["device_port"].ToString())
                    });
                }

                return result;
            }
            catch
            {
                return result;
            }
        }

        public bool Insert_Main_Logs(Bio_Logs_Info Logs_Info)
        {
            try
            {
                string query = "INSERT biometric_access_logs (device_id, user_number, verify_mode, in_out_mode, date_time, work_code, fname, mname, lname) VALUES (?,?,?,?,?,?,?,?,?)";
                OdbcCommand command = new OdbcCommand(query);
                // ODBC binds ? placeholders in the order the parameters are added, not by their
                // names, so these Add calls must stay in the same order as the column list.
                command.Parameters.Add("device_id", OdbcType.Int).Value = Logs_Info.device_id;
                command.Parameters.Add("user_number", OdbcType.VarChar).Value = Logs_Info.user_number;
                command.Parameters.Add("verify_mode", OdbcType.Int).Value = Logs_Info.verify_mode;
                command.Parameters.Add("in_out_mode", OdbcType.Int).Value = Logs_Info.in_out_mode;
                command.Parameters.Add("date_time", OdbcType.DateTime).Value = Logs_Info.date_time;
                command.Parameters.Add("work_code", OdbcType.VarChar).Value = Logs_Info.work_code;
                command.Parameters.Add("fname", OdbcType.VarChar).Value = Logs_Info.fname;
                command.Parameters.Add("mname", OdbcType.VarChar).Value = Logs_Info.mname;
                command.Parameters.Add("lname", OdbcType.VarChar).Value = Logs_Info.lname;
                return dbConnection.DAL_ExecuteQuery(command);
            }
            catch
            {
                return false;
            }
        }

        public bool Insert_Logs(List<String> Logs_Info)
        {
            try
            {
                // transferred is written as 0 so that Retrieve_Sorted_List picks the row up.
                string query = "INSERT biometric_access_logs_complete (device_id, user_number, verify_mode, in_out_mode, date_time, work_code, transferred, fname, mname, lname) VALUES (?,?,?,?,?,?,0,?,?,?)";
                OdbcCommand command = new OdbcCommand(query);
                // Logs_Info is read by position: 0 user number, 1 verify mode, 2 in/out mode, 3
                // date/time, 4 work code, 5 device id, 6 to 8 first, middle and last name. A list
                // with fewer than nine entries throws and returns false.
                command.Parameters.Add("device_id", OdbcType.Int).Value = Logs_Info[5];
                command.Parameters.Add("user_number", OdbcType.VarChar).Value = Logs_Info[0];
                command.Parameters.Add("verify_mode", OdbcType.Int).Value = Logs_Info[1];
                command.Parameters.Add("in_out_mode", OdbcType.Int).Value = Logs_Info[2];
                command.Parameters.Add("date_time", OdbcType.DateTime).Value = Logs_Info[3];
                command.Parameters.Add("work_code", OdbcType.VarChar).Value = Logs_Info[4];
                command.Parameters.Add("fname", OdbcType.VarChar).Value = Logs_Info[6];
                command.Parameters.Add("mname", OdbcType.VarChar).Value = Logs_Info[7];
                command.Parameters.Add("lname", OdbcType.VarChar).Value = Logs_Info[8];
                return dbConnection.DAL_ExecuteQuery(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the untransferred rows ordered by user and time. From each run of a user's
        /// punches that are under five minutes apart, it keeps only the last one. It then marks
        /// every row it read as transferred.
        /// </summary>
        public List<Bio_Logs_Info> Retrieve_Sorted_List()
        {
            List<Bio_Logs_Info> result = new List<Bio_Logs_Info>();

            try
            {
                string where = "";
                int i = 0;
                String user_no = "";
                DateTime date_time = new DateTime();

                string query = "SELECT * FROM biometric_access_logs_complete WHERE transferred = 0 ORDER BY user_number, date_time ASC";
                OdbcCommand command = new OdbcCommand(query);
                DataTable table = dbConnection.DAL_RetrieveData(command);
                Bio_Logs_Info info = new Bio_Logs_Info();
                // where collects every row id as "5 or id = 7 or id = 9", the form
                // Set_Transferred_Logs appends after "WHERE id = ". This includes rows that are
                // later dropped from result.
                foreach (DataRow row in table.Rows)
                {
                    where += (i > 0 ? " or id = "+row["id"] : row["id"] );

                    // Same user as the previous row: the gap is measured from the previous row's
                    // time, since both branches below move date_time to the current row.
                    if (user_no == row["user_number"].ToString())
                    {
                        DateTime currTime = DateTime.Parse(row["date_time"].ToString());
                        TimeSpan diffSpan = currTime.Subtract(date_time);
                        double difference = diffSpan.TotalMinutes;

                        // For one user punching at 08:00, 08:03 and 08:10, the 08:03 row replaces
                        // 08:00 (gap 3). The gap of 7 then adds 08:03 and holds 08:10, which the
                        // final add keeps, giving 08:03 and 08:10.
                        if (difference >= 5)
                        {
                            result.Add(info);
                            
                            info = new Bio_Logs_Info
                            {
                                logs_id = int.Parse(row["id"].ToString()),
                                device_id = int.Parse(row["device_id"].ToString()),
                                user_number = row["user_number"].ToString(),
                                verify_mode = int.Parse(row["verify_mode"].ToString()),
                                in_out_mode = int.Parse(row["in_out_mode"].ToString()),
                                date_time = row["date_time"].ToString(),
                                work_code = row["work_code"].ToString(),
                                fname = row["fname"].ToString(),
                                mname = row["mname"].ToString(),
                                lname = row["lname"].ToString()
                            };

                            user_no = row["user_number"].ToString();
                            date_time = currTime;
                        }
                        else
                        {
                            // Under five minutes: the held record is replaced without being added,
                            // so the earlier punch is dropped.
                            info = new Bio_Logs_Info
                            {
                                logs_id = int.Parse(row["id"].ToString()),
                                device_id = int.Parse(row["device_id"].ToString()),
                                user_number = row["user_number"].ToString(),
                                verify_mode = int.Parse(row["verify_mode"].ToString()),
                                in_out_mode = int.Parse(row["in_out_mode"].ToString()),
                                date_time = row["date_time"].ToString(),
                                work_code = row["work_code"].ToString(),
                                fname = row["fname"].ToString(),
                                mname = row["mname"].ToString(),
                                lname = row["lname"].ToString()
                            }; 

                            user_no = row["user_number"].ToString();
                            date_time = currTime;
                        }
                    }
                    else
                    {
                        // A new user closes the previous user's last held record; i > 0 skips this
                        // on the first row, while info is still empty.
                        if (i > 0)
                        {
                            result.Add(info);
                        }
                       
                        info = new Bio_Logs_Info
                            {
                                logs_id = int.Parse(row["id"].ToString()),
                                device_id = int.Parse(row["device_id"].ToString()),
                                user_number = row["user_number"].ToString(),
                                verify_mode = int.Parse(row["verify_mode"].ToString()),
                                in_out_mode = int.Parse(row["in_out_mode"].ToString()),
                                date_time = row["date_time"].ToString(),
                                work_code = row["work_code"].ToString(),
                                fname = row["fname"].ToString(),
                                mname = row["mname"].ToString(),
                                lname = row["lname"].ToString()
                            };  
                        user_no = row["user_number"].ToString();
                        date_time = DateTime.Parse(row["date_time"].ToString());
                    }

                    
                    i++;
                }


                // The record held after the loop has not been added yet.
                if (i > 0)
                {
                    result.Add(info);
                }

                if (where != "")
                {
                    // Runs only once result is complete; its return value is ignored, so a failed
                    // update still returns the list.
                    Set_Transferred_Logs(where);
                }
                

                return result;
            }
            catch
            {
                // A parse failure partway through the loop returns the records added so far and
                // skips the marking, so those rows stay at transferred = 0.
                return result;
            }
        }

        /// <summary>
        /// Where is placed directly after "WHERE id = ", so it must be an id or a chain like the
        /// one Retrieve_Sorted_List builds, which calls this only with a non-empty value.
        /// </summary>
        public bool Set_Transferred_Logs(string Where)
        {
            try
            {
                string query = " UPDATE biometric_access_logs_complete "+
                               " SET transferred = 1 "+
                               " WHERE id = "+Where;
                OdbcCommand command = new OdbcCommand(query);
                return dbConnection.DAL_ExecuteQuery(command);
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
        }
        #endregion
    }
}
