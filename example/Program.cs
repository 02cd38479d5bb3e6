/*
 * Shows a typical use of Users: it builds the database from Schema.sql when the file is missing,
 * adds a sample user, logs in to get a ticket and loads that user, lists the enabled users, then
 * saves the user to the registry and reads it back.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Win32;
using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.DataProveder.Service;

namespace PeldaLin.IEDP.UserAdmin.Example
{
    /// <summary>
    /// 示例：调用程序使用 Users 的方式
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            // 数据库文件是新的时按 Schema.sql 建表
            if (!File.Exists("iedp.db"))
            {
                string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
                Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(schema);
            }

            // IsExistID is true when no user has the given ID, so the sample user is added only on
            // a first run.
            if (Users.IsExistID("1"))
            {
                // The arguments after the password are the salt (null here), the role number and
                // two Y/N access flags.
                Users.addUser(1, "zhang", "Zhang San", "123456", null, 2, "Y", "N");
                Console.WriteLine("Added user zhang");
            }

            // The ticket is the user's ID as text, or "-1" when the account or the password does
            // not match.
            string ticket = Users.GetAuthorizationTicket("zhang", "123456");
            UserInfo user = Users.GetUserInfo(ticket);
            Console.WriteLine("Logged in: {0} {1} {2}", user.UserID, user.UserName, user.UserFullName);

            foreach (DataRow row in Users.getEnableUsers().Tables[0].Rows)
            {
                Console.WriteLine("User: {0} {1} {2} {3}", row["ID"], row["UserName"], row["Description"], row["Quanxian"]);
            }

            // 登录后保存当前用户
            RegistryKey key = Registry.CurrentUser.CreateSubKey(Users.RegistryKey);
            key.SetValue("UserID", user.UserID, RegistryValueKind.DWord);
            key.SetValue("UserName", user.UserName);
            // UserPassword holds the stored salted hash, not the typed password.
            key.SetValue("Password", user.UserPassword);
            key.SetValue("UserFullName", user.UserFullName);
            key.SetValue("Salt", user.Salt);
            key.Close();

            UserInfo saved = Users.GetCurrentUserInfoFromReg();
            Console.WriteLine("From registry: {0} {1} {2}", saved.UserID, saved.UserName, saved.UserFullName);
        }
    }
}
