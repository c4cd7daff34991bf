/*
 * Carries a user id and password as two public string fields.
 */
namespace PelroNor
{
    public class Login
    {
        public string userid;
        public string password;
    }
}
