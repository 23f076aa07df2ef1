namespace Brimerel.Agent.Service.Model.Util
{
    public static class FormatHelper
    {
        /// <summary>
        /// The text after the last path separator ('\' or '/'); the whole string when there is none, null for null.
        /// </summary>
        public static string FileNameFromFullPath(string fullFileName)
        {
            if (fullFileName == null)
                return null;

            return fullFileName.Substring(fullFileName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }
    }
}
