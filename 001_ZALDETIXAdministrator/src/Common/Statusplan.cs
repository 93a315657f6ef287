/*
 * Pairs a user id with its password, both as plain strings.
 */
namespace ValsaVex.Common
{
    public class Statusplan
    {
        public string UserId { get; set; }
        public string Password { get; set; }
    }
}
