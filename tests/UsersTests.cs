/*
 * Exercises Users against a database file rebuilt from Schema.sql. xUnit creates a new instance
 * for each test and runs the tests of one class one at a time, so the constructor recreates the
 * file before every test. Tests seed users through AddUser and check the results through Users'
 * own queries, reading the first table of each returned DataSet.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Win32;
using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.DataProveder.Service;
using Xunit;

namespace PeldaLin.IEDP.UserAdmin.Tests
{
    /// <summary>
    /// 每个测试前按 Schema.sql 重建同一个数据库文件，所以测试逐个运行
    /// </summary>
    public class UsersTests
    {
        public UsersTests()
        {
            // File.Delete does nothing when the file is absent, and the shared DataProviderService
            // holds no open connection, so the file can be replaced here.
            File.Delete("iedp-tests.db");
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
            Assert.True(Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(schema));
        }

        private static void AddUser(long id, string account)
        {
            // Adds a user with the full name account + " 全名", the password pwd + ID (pwd2 for ID
            // 2), no salt, role 2 and flags Y and N. The tests read these back as Operator,
            // AllowedToAccessGS Y and AllowedToAccessSBF N.
            Assert.True(Users.addUser(id, account, account + " 全名", "pwd" + id, null, 2, "Y", "N"));
        }

        [Fact]
        public void GetUsersListsAllUsers()
        {
            AddUser(1, "admin");
            AddUser(2, "zhang");
            DataTable users = Users.getUsers().Tables[0];
            Assert.Equal(2, users.Rows.Count);
            // Expects rows in ID order, with zhang second; the full name comes back in the
            // Description column.
            Assert.Equal("zhang 全名", users.Rows[1]["Description"]);
        }

        [Fact]
        public void GetEnableUsersLeavesAdminOutAndShowsRole()
        {
            AddUser(1, "admin");
            AddUser(2, "zhang");
            DataTable users = Users.getEnableUsers().Tables[0];
            // Of the two users only one is listed, and its role 2 appears as the text Operator in
            // Quanxian.
            Assert.Single(users.Rows);
            Assert.Equal("Operator", users.Rows[0]["Quanxian"]);
            Assert.Equal("N", users.Rows[0]["AllowedToAccessSBF"]);
        }

        [Fact]
        public void GetUsersByIdReturnsThatUser()
        {
            AddUser(2, "zhang");
            AddUser(3, "li");
            DataRow user = Users.getUsers("3").Tables[0].Rows[0];
            Assert.Equal("li", user["UserName"]);
            Assert.Equal("Y", user["AllowedToAccessGS"]);
        }

        [Fact]
        public void IsHasAccountDoesNotCountTheUsersOwnId()
        {
            AddUser(2, "zhang");
            // The account check skips the row with the given ID. zhang belongs to ID 2, so asking
            // for ID 3 finds the account taken, while asking for ID 2 does not.
            Assert.True(Users.IsHasAccount("3", "zhang"));
            Assert.False(Users.IsHasAccount("2", "zhang"));
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        [Fact]
        public void IsLoginReadsTheLoginFlag()
        {
            AddUser(2, "zhang");
            Assert.False(Users.IsLogin("2"));
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[DataProviderService.ConnectionName];
            // Uses a plain connection from the same configuration to set the login column
            // directly; its own CreateCommand gives the provider's command, not the factory's.
            using (DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection())
            {
                connection.ConnectionString = settings.ConnectionString;
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = "update IEDP_Users set login = @login where ID = @id";
                AddParameter(command, "@login", "Y");
                AddParameter(command, "@id", 2);
                command.ExecuteNonQuery();
            }
            Assert.True(Users.IsLogin("2"));
        }

        [Fact]
        public void DelUserRemovesUserAndRoleLink()
        {
            AddUser(2, "zhang");
            Users.delUser("2");
            Assert.Equal(0, Users.getUsers().Tables[0].Rows.Count);
            // GetScalar returning null shows that IEDP_UserRole has no rows left.
            Assert.Null(Singleton<DataProviderService>.Instance.GetScalar("select UserID from IEDP_UserRole"));
        }

        [Fact]
        public void AddUserStoresHashAndRoleAndRefusesATakenId()
        {
            Assert.True(Users.addUser(2, "zhang", "张三", "secret", "SALT", 1, "Y", "Y"));
            // With a salt given, the stored password column equals Encrypt of the password and
            // that salt.
            Assert.Equal(Users.Encrypt("secret", "SALT"), Users.getUsers("2").Tables[0].Rows[0]["password"]);
            // A second add with the taken ID 2 returns false and stores nothing, so the list still
            // holds only zhang, whose role 1 shows as Administrator.
            Assert.False(Users.addUser(2, "li", "李四", "other", null, 2, "N", "N"));
            DataTable users = Users.getEnableUsers().Tables[0];
            Assert.Single(users.Rows);
            Assert.Equal("zhang", users.Rows[0]["UserName"]);
            Assert.Equal("Administrator", users.Rows[0]["Quanxian"]);
        }

        [Fact]
        public void IsExistIdIsTrueOnlyForAFreeId()
        {
            AddUser(2, "zhang");
            // IsExistID is false for the used ID 2 and true for the free ID 3.
            Assert.False(Users.IsExistID("2"));
            Assert.True(Users.IsExistID("3"));
        }

        [Fact]
        public void GetAuthorizationTicketChecksAccountAndPassword()
        {
            AddUser(2, "zhang");
            Assert.Equal("2", Users.GetAuthorizationTicket("zhang", "pwd2"));
            Assert.Equal("-1", Users.GetAuthorizationTicket("zhang", "wrong"));
            Assert.Equal("-1", Users.GetAuthorizationTicket("nobody", "pwd2"));
        }

        [Fact]
        public void GetUserInfoReadsTheTicketsUser()
        {
            AddUser(2, "zhang");
            UserInfo info = Users.GetUserInfo("2");
            Assert.Equal(2, info.UserID);
            Assert.Equal("zhang", info.UserName);
            Assert.Equal("zhang 全名", info.UserFullName);
            // UserPassword is the stored hash, reproducible from the plain password and the
            // returned Salt.
            Assert.Equal(Users.Encrypt("pwd2", info.Salt), info.UserPassword);
        }

        [Fact]
        public void ChangPwdStoresNewSaltAndHash()
        {
            AddUser(2, "zhang");
            string oldSalt = Users.GetUserInfo("2").Salt;
            Users.ChangPwd("2", "new");
            // ChangPwd replaces the salt as well as the hash, and afterwards only the new password
            // logs in.
            Assert.NotEqual(oldSalt, Users.GetUserInfo("2").Salt);
            Assert.Equal("2", Users.GetAuthorizationTicket("zhang", "new"));
            Assert.Equal("-1", Users.GetAuthorizationTicket("zhang", "pwd2"));
        }

        [Fact]
        public void UpdateUserKeepsAPassedBackHashAndHashesANewPassword()
        {
            AddUser(2, "zhang");
            UserInfo before = Users.GetUserInfo("2");
            // Passing back the stored hash keeps it as it is instead of hashing it again, so pwd2
            // still works under the new account name li.
            Assert.True(Users.UpdateUser("2", "li", "李四", before.UserPassword, 1, "N", "Y"));
            Assert.Equal(before.UserPassword, Users.GetUserInfo("2").UserPassword);
            Assert.Equal("2", Users.GetAuthorizationTicket("li", "pwd2"));
            DataRow user = Users.getEnableUsers().Tables[0].Rows[0];
            Assert.Equal("李四", user["Description"]);
            Assert.Equal("Administrator", user["Quanxian"]);
            // Any other value is treated as a new plain password and hashed.
            Assert.True(Users.UpdateUser("2", "li", "李四", "new", 1, "N", "Y"));
            Assert.Equal("2", Users.GetAuthorizationTicket("li", "new"));
        }

        [Fact]
        public void GetCurrentUserInfoFromRegReadsTheSavedUser()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(Users.RegistryKey);
            try
            {
                // Writes the same five values that Program saves, with UserID as a DWORD.
                key.SetValue("UserID", 7, RegistryValueKind.DWord);
                key.SetValue("UserName", "zhang");
                key.SetValue("Password", "HASH");
                key.SetValue("UserFullName", "张三");
                key.SetValue("Salt", "SALT");
                key.Close();
                UserInfo info = Users.GetCurrentUserInfoFromReg();
                Assert.Equal(7, info.UserID);
                Assert.Equal("zhang", info.UserName);
                Assert.Equal("HASH", info.UserPassword);
                Assert.Equal("张三", info.UserFullName);
                Assert.Equal("SALT", info.Salt);
            }
            finally
            {
                // Runs even when an assertion fails, and deletes the whole key, including any user
                // Program saved there.
                Registry.CurrentUser.DeleteSubKeyTree(Users.RegistryKey);
            }
        }

        [Fact]
        public void EncryptDependsOnPasswordAndSalt()
        {
            string salt = Users.CreateSalt();
            Assert.Equal(Users.Encrypt("pwd", salt), Users.Encrypt("pwd", salt));
            // Relies on two CreateSalt calls giving different salts.
            Assert.NotEqual(Users.Encrypt("pwd", salt), Users.Encrypt("pwd", Users.CreateSalt()));
            Assert.NotEqual(Users.Encrypt("pwd", salt), Users.Encrypt("other", salt));
        }
    }
}
