/*
 * Holds a user's directory profile as a flat set of string properties with public getters and
 * setters, with no logic or validation of its own.
 */
namespace WebHook2019
{
   public class CMailboxInfo
    {
        /// <summary>
        /// Kept as one string rather than a list of numbers.
        /// </summary>
        public string BusinessPhones { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string JobTitle { get; set; }
        public string Mail { get; set; }
        public string MobilePhone { get; set; }
        public string OfficeLocation { get; set; }
        public string PreferredLanguage { get; set; }
        public string Surname { get; set; }
        public string UserPrincipalName { get; set; }
        public string UserType { get; set; }
        public string Id { get; set; }

    }
}
