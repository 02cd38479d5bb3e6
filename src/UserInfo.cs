/*
 * Carries one user's ID, account, full name, stored password hash and salt, as read from the
 * database or the registry.
 */
namespace PeldaLin.IEDP.UserAdmin
{
    /// <summary>
    /// 用户信息
    /// </summary>
    public class UserInfo
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public string UserFullName { get; set; }
        public string Salt { get; set; }
    }
}
