/*
 * Holds one account: its name, which is its database key, and its password.
 */
namespace Proj.Models
{
    public class User
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
