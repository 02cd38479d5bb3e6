/*
 * Manages user accounts kept in IEDP_Users and their role links in IEDP_UserRole. Each method
 * builds SQL text and runs it through the singleton DataProviderService. Text values are escaped
 * with SqlText and ID strings are normalised with SqlId before they are concatenated in. Passwords
 * are stored as a salted hash from Encrypt. GetAuthorizationTicket returns a user's ID string, and
 * that ID then serves as the ticket for GetUserInfo and ChangPwd.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Data;
using PeldaLin.IEDP.DataProveder.Service;
using PeldaLin.IEDP.BaseClasses;
using Microsoft.Win32;

namespace PeldaLin.IEDP.UserAdmin
{
    public class Users
    {
        /// <summary>
        /// Subkey path under HKEY_CURRENT_USER that GetCurrentUserInfoFromReg reads.
        /// </summary>
        public const string RegistryKey = @"Software\Peldalin\IEDP";

        public Users()
        {
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(string value)
        {
            // Null is returned unchanged; when concatenated between quotes it becomes empty text,
            // because C# string concatenation treats null as empty.
            if (value == null)
                return null;
            // Doubling each quote keeps the value a single SQL literal, e.g. O'Neil becomes
            // O''Neil.
            return value.Replace("'", "''");
        }

        /// <summary>
        /// 只允许数字ID写入SQL
        /// </summary>
        private static string SqlId(string value)
        {
            long number;
            // The input is trimmed, parsed as a long and written back in canonical form, so " 007
            // " becomes 7. Null, non-numeric and out-of-range input become the keyword NULL. Under
            // SQL comparison rules, ID = NULL and ID <> NULL match no row.
            if (value != null && long.TryParse(value.Trim(), out number))
                return number.ToString();
            return "NULL";
        }

        /// <summary>
        /// 获得用户列表
        /// </summary>
        public static DataSet getUsers()
        {
            // Unlike getEnableUsers, this returns every row, including admin.
            string SelectUsersSql = "SELECT ID,UserName,Description FROM IEDP_Users ";
            DataSet userDs = Singleton<DataProviderService>.Instance.QueryData(SelectUsersSql);

            return userDs;

        }
        /// <summary>
        ///获得启用的用户列表 
        /// </summary>
        /// <returns></returns>
        public static DataSet getEnableUsers()
        {
            // The inner query pairs each non-admin user with their UserRole rows, and the outer
            // join adds the role description as Quanxian. A user with several role rows appears
            // once per role. A user with no role row still appears, with a null Quanxian.
            string SelectUsersSql = "SELECT a.ID,a.UserName,a.Description,c.Description as Quanxian,a.AllowedToAccessGS,a.AllowedToAccessSBF FROM ";
            SelectUsersSql += "(select u.* ,ur.RoleID from IEDP_Users u left join IEDP_UserRole ur on u.ID = ur.UserID where u.UserName <> 'admin') ";
            SelectUsersSql += "a left join IEDP_Roles c on a.RoleID = c.ID where a.UserName <> 'admin'";
            DataSet userDs = Singleton<DataProviderService>.Instance.QueryData(SelectUsersSql);

            return userDs;

        }
        /// <summary>
        /// 根据用户ID获得用户列表
        /// </summary>
        public static DataSet getUsers(string id)
        {
            // The result includes the stored password hash. UpdateUser recognises this value when
            // it is passed back unchanged.
            string SelectUsersSql = "SELECT a.ID,a.UserName,a.Description,a.[password],a.AllowedToAccessGS,a.AllowedToAccessSBF from ";
            SelectUsersSql += " IEDP_Users a where a.ID = " + SqlId(id) + " ";
            DataSet userDs = Singleton<DataProviderService>.Instance.QueryData(SelectUsersSql);

            return userDs;

        }
        /// <summary>
        /// 判断用户账号是否已经存在
        /// </summary>
        public static bool IsHasAccount(string UserID, string account)
        {
            string SelectUsersSql = "SELECT a.ID,a.UserName,a.Description,a.[password] from ";
            // Excluding the given ID lets a user being edited keep their own name. If UserID is
            // not numeric, the NULL comparison matches nothing, so the result is false.
            SelectUsersSql += " IEDP_Users a where a.UserName = '" + SqlText(account) + "' and a.ID <> " + SqlId(UserID) + " ";
            DataSet userDs = Singleton<DataProviderService>.Instance.QueryData(SelectUsersSql);
            // Assumes the provider always returns at least one table.
            if (userDs.Tables[0].Rows.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 判断用户是否在线
        /// </summary>
        public static bool IsLogin(string UserID)
        {
            string SQL = "SELECT a.login from IEDP_Users a where a.ID = " + SqlId(UserID) + " ";
            DataSet UserDs = Singleton<DataProviderService>.Instance.QueryData(SQL);
            if (UserDs.Tables[0].Rows.Count > 0)
            {
                // Only the exact text "Y" counts as online; a DBNull value converts to an empty
                // string and yields false.
                if (UserDs.Tables[0].Rows[0]["login"].ToString() == "Y")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// 根据用户ID删除用户
        /// </summary>
        public static void delUser(string ID)
        {
            string[] delSql = new string[2];
            // Both deletes are passed to the provider in a single call, user row first and then
            // role links.
            delSql[0] = "delete from IEDP_Users where ID = " + SqlId(ID) + " ";
            delSql[1] = "delete from IEDP_UserRole where UserID =  " + SqlId(ID) + " ";

            Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(delSql);
        }
        /// <summary>
        /// 增加用户
        /// </summary>
        public static bool addUser(long UserID, string account, string username, string pwd, string salt, int RoleID, string AllowedToAccessGS, string AllowedToAccessSBF)
        {
            string strSalt;
            // A null salt triggers a fresh one. Passing an existing salt reproduces the same hash
            // for the same password.
            if (salt == null)
                strSalt = CreateSalt();
            else
                strSalt = salt;
            string strPassword = Encrypt(pwd, strSalt);
            string[] addSql = new string[2];
            // UserID and RoleID are numeric parameters, so they are inserted without escaping.
            addSql[0] = "insert into IEDP_Users (ID,UserName,Description,[password],salt,AllowedToAccessGS,AllowedToAccessSBF) values ("
                                                     + UserID + ",'" + SqlText(account) + "','" + SqlText(username) + "','" + SqlText(strPassword) + "','" + SqlText(strSalt) + "','" + SqlText(AllowedToAccessGS) + "','" + SqlText(AllowedToAccessSBF) + "')";
            addSql[1] = "insert into IEDP_UserRole (userID,roleid) values (" + UserID + "," + RoleID + ")";
            // Returns whatever success flag the provider reports for the two inserts.
            return Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(addSql);
        }

        /// <summary>
        /// 判断用户ID是否已经存在，不存在时返回true
        /// </summary>
        public static bool IsExistID(string UserID)
        {
            // The return value is inverted: true means the ID is free. A non-numeric ID becomes
            // NULL, matches no row, and so also returns true.
            string SelectUsersSql = "SELECT top 1 ID from IEDP_Users a where a.ID = " + SqlId(UserID) + " ";
            Object userObj = Singleton<DataProviderService>.Instance.GetScalar(SelectUsersSql);
            if (userObj == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the matching user's ID as a string, or "-1" when no user has that name, the hash
        /// differs, or any exception occurs. Only the first row for a name is checked.
        /// </summary>
        public static string GetAuthorizationTicket(string username, string password)
        {
            //验证用户名和密码
            string userID = "-1";
            try
            {
                string GetTicketSql = "select * from IEDP_Users where UserName = '" + SqlText(username) + "'";
                string UserSalt = "";
                string UserPassword = "";

                DataSet UserDs = Singleton<DataProviderService>.Instance.QueryData(GetTicketSql);
                if (UserDs.Tables.Count > 0)
                {
                    if (UserDs.Tables[0].Rows.Count > 0)
                    {
                        DataRow drUser = UserDs.Tables[0].Rows[0];
                        userID = drUser["ID"].ToString();
                        UserSalt = drUser["salt"].ToString();
                        UserPassword = drUser["password"].ToString();
                        // The comparison works because Encrypt trims and lowercases the salt
                        // exactly as it did when the hash was stored.
                        if (UserPassword != Encrypt(password, UserSalt))
                        {
                            userID = "-1";
                        }
                    }
                }
            }
            catch
            {
                userID = "-1";
            }
            return userID;
        }

        /// <summary>
        /// The ticket is the user ID string. Any failure, or no matching row, yields a default
        /// UserInfo.
        /// </summary>
        public static UserInfo GetUserInfo(string ticket)
        {
            UserInfo userInfo = new UserInfo();
            try
            {
                string GetTicketSql = "select * from IEDP_Users where ID = " + SqlId(ticket) + " ";

                DataSet UserDs = Singleton<DataProviderService>.Instance.QueryData(GetTicketSql);
                if (UserDs.Tables.Count > 0)
                {
                    if (UserDs.Tables[0].Rows.Count > 0)
                    {
                        DataRow drUser = UserDs.Tables[0].Rows[0];

                        // The cast requires the ID column to come back as an int; any other type
                        // throws and is caught below, giving an empty result.
                        userInfo.UserID = (int)drUser["ID"];
                        userInfo.Salt = drUser["salt"].ToString();
                        userInfo.UserPassword = drUser["password"].ToString();
                        userInfo.UserFullName = drUser["Description"].ToString();
                        userInfo.UserName = drUser["UserName"].ToString();

                    }
                }
            }
            catch
            {
                userInfo = new UserInfo();
            }
            return userInfo;
        }

        public static void ChangPwd(string ticket, string password)
        {
            // A new salt on every change means re-entering the same password still produces a
            // different stored hash.
            string Salt = CreateSalt();
            string strPassword = Encrypt(password, Salt);

            // The hash and the base64 salt are inserted without SqlText.
            string UpdateSql = "update IEDP_Users set [password] = '" + strPassword + "',salt = '" + Salt + "' where ID = " + SqlId(ticket) + " ";
            Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(UpdateSql);

        }

        /// <summary>
        /// 修改用户
        /// </summary>
        public static bool UpdateUser(string ID, string Account, string Username, string password, int RoleID, string AllowedToAccessGS, string AllowedToAccessSBF)
        {
            string OldPassword = "";
            string OldSalt = "";
            // If this lookup fails, the old password and salt stay empty, and the new value is
            // always hashed below.
            try
            {
                string Sql = "select [password],Salt from IEDP_Users where ID = " + SqlId(ID) + " ";
                DataSet UserTable = Singleton<DataProviderService>.Instance.QueryData(Sql);
                if (UserTable.Tables.Count > 0)
                {
                    if (UserTable.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = UserTable.Tables[0].Rows[0];
                        OldPassword = dr["password"].ToString();
                        OldSalt = dr["Salt"].ToString();
                    }
                }
            }
            catch
            {
            }


            string psw = "";
            string Salt = "";
            // If the caller passes back the stored hash string itself, for example the value from
            // getUsers(id), the hash and salt are kept unchanged. Any other value is treated as a
            // new plaintext password and hashed with a new salt.
            if (OldPassword == password)
            {
                psw = password;
                Salt = OldSalt;
            }
            else
            {
                Salt = CreateSalt();
                psw = Encrypt(password, Salt);
            }


            string[] updateSql = new string[2];
            updateSql[0] = "update IEDP_Users set UserName = '" + SqlText(Account) + "',Description = '" + SqlText(Username) + "',[Password] = '" + SqlText(psw) + "',Salt = '" + SqlText(Salt) + "',AllowedToAccessGS = '" + SqlText(AllowedToAccessGS) + "',AllowedToAccessSBF='" + SqlText(AllowedToAccessSBF) + "' where ID = " + SqlId(ID) + " ";
            // This only updates an existing UserRole row; a user without one gets no role from
            // this statement.
            updateSql[1] = "update IEDP_UserRole set roleid =" + RoleID + " where userID = " + SqlId(ID) + " ";

            return Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(updateSql);
        }

        /// <summary>
        /// 获得用户信息
        /// </summary>
        public static UserInfo GetCurrentUserInfoFromReg()
        {
            UserInfo userInfo = new UserInfo();
            RegistryKey Key = null;
            try
            {
                // OpenSubKey with a single argument opens the key read-only. A missing key leaves
                // the default UserInfo.
                Key = Registry.CurrentUser.OpenSubKey(RegistryKey);

                if (Key != null)
                {

                    // Unboxing requires UserID to be stored as a DWORD. A missing value throws, is
                    // caught below, and the result is reset.
                    userInfo.UserID = (int)Key.GetValue("UserID");
                    userInfo.UserName = (string)Key.GetValue("UserName");
                    userInfo.UserPassword = (string)Key.GetValue("Password");
                    userInfo.UserFullName = (string)Key.GetValue("UserFullName");
                    userInfo.Salt = (string)Key.GetValue("Salt");
                    Key.Close();
                }
            }
            catch (Exception)
            {
                // The key is also closed on failure, since the Close inside the try is skipped
                // when a read throws.
                if (Key != null)
                    Key.Close();
                userInfo = new UserInfo();
            }
            return userInfo;
        }
        /// <summary>
        /// 生成Salt
        /// </summary>
        public static string CreateSalt()
        {
            // Eight random bytes encode to a 12-character base64 string ending in one "=".
            Byte[] SaltBytes = new Byte[8];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(SaltBytes);

            return Convert.ToBase64String(SaltBytes);
        }

        /// <summary>
        /// 加密
        /// </summary>
        public static string Encrypt(string cleanString, string salt)
        {
            // "unicode" selects UTF-16 little-endian, which uses two bytes per character.
            Encoding encoder = Encoding.GetEncoding("unicode");
            // The salt is lowercased and trimmed and the password is trimmed, so " abc " and "abc"
            // hash the same.
            Byte[] clearValue = encoder.GetBytes(salt.ToLower().Trim() + cleanString.Trim());

            Byte[] hashedBytes = ((HashAlgorithm)CryptoConfig.CreateFromName("MD5")).ComputeHash(clearValue);
            // The 16-byte MD5 digest becomes 47 characters: uppercase hex pairs joined by hyphens,
            // such as "0A-1B-…".
            return BitConverter.ToString(hashedBytes);
        }
    }
}
