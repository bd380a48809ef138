// Stand-in for the service framework's utilities, messages and errors (NationalInstruments.Skyline.
// SkylineUtilities and SkylineMessageLibrary): settings lookups and the folders the host uses.
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// Looks up settings sections and their values.
    /// </summary>
    public static class ConfigurationManagerService
    {
        /// <summary>
        /// Returns the named section's values, or null when the section is absent.
        /// </summary>
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
        {
            return sections.Find(section => section.Name == name)?.KeyValues;
        }

        public static string GetValue(Dictionary<string, string> section, string key, string defaultValue)
        {
            return section.TryGetValue(key, out string value) ? value : defaultValue;
        }
    }

    /// <summary>
    /// Folders from SKYLINE_DATA and SKYLINE_SHARED_PROGRAM_FILES, each the program's own folder when unset.
    /// </summary>
    public static class SkylinePathConstants
    {
        public static string DataDirectory => Setting("SKYLINE_DATA");

        public static string LogDirectory => Directory.CreateDirectory(Path.Combine(DataDirectory, "Logs")).FullName;

        public static string SharedProgramFilesDirectory => Setting("SKYLINE_SHARED_PROGRAM_FILES");

        private static string Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? AppContext.BaseDirectory : value;
        }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>
    /// A settings section's name and its key/value pairs.
    /// </summary>
    public class SectionKeyValues
    {
        public string Name { get; set; }

        public Dictionary<string, string> KeyValues { get; } = new Dictionary<string, string>();
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// An error that a service reports.
    /// </summary>
    public class Error
    {
        public Error(ErrorCode code)
        {
            Code = code;
        }

        public ErrorCode Code { get; }
    }
}
