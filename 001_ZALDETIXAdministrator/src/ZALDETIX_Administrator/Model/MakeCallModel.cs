/*
 * Pairs a selected UserStatus with the number to call, with no logic.
 */
using ValsaVex.Framework;

namespace ValsaVex.Model
{
    public class MakeCallModel
    {
        public UserStatus SelectedUser { get; set; }
        public string CalledNumber { get; set; }
    }
}
