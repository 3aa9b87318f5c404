/*
 * Data holder pairing a group member's distinguished name and display name with an action and its
 * text.
 */
namespace Zennotec.Common
{
    public class GroupMember
    {
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
        public Utility.GroupAction Action { get; set; }
        public string ActionText { get; set; }
    }
}
