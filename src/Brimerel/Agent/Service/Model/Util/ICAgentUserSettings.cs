namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>A user's settings, stored as JSON in the UserSettings table by LocalUserSettingsDal.</summary>
    public class ICAgentUserSettings
    {
        public bool AutoUploadRawfiles { get; set; }

        /// <summary>A new user's settings: raw files are uploaded only once the user turns it on.</summary>
        public static ICAgentUserSettings Default()
        {
            return new ICAgentUserSettings
            {
                AutoUploadRawfiles = false
            };
        }
    }
}
