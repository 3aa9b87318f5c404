/*
 * Writes audit lines for one request. The constructor fixes a tab-separated prefix of timestamp,
 * user, remote host, remote address and target account. Each CreateLogFile overload turns an
 * action, changed fields or group members into lines after that prefix. WriteLines then appends
 * them to the application's file for that day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zennotec.Common
{
    /// <summary>
    /// Appends tab-separated audit lines to a daily log file of the application in the configured
    /// folder; a new file starts with the header line.
    /// </summary>
    public class LogFileGenerator
    {
        private readonly Utility.Application _application;
        private readonly string _logFileFolder;
        private readonly string _logFileHeader;
        private readonly string _prefix;

        public LogFileGenerator(Utility.Application application, string logFileFolder, string logFileHeader, string user, string remoteHost, string remoteAddress, string targetAccount)
        {
            _application = application;
            _logFileFolder = logFileFolder;
            _logFileHeader = logFileHeader;
            // The timestamp is taken once, so every line written through this instance shows
            // construction time.
            _prefix = string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user, remoteHost, remoteAddress, targetAccount);
        }

        public void CreateLogFile(string action)
        {
            WriteLines(new List<string> { _prefix + "\t" + action });
        }

        public void CreateLogFile(List<Field> updatedFields)
        {
            var lines = new List<string>();
            foreach (var field in updatedFields)
            {
                // Columns after the prefix: field label, old text, new text.
                lines.Add(string.Join("\t", _prefix, field.Label, field.OldText, field.Text));
            }
            WriteLines(lines);
        }

        public void CreateLogFile(string groupName, List<GroupMember> members)
        {
            var lines = new List<string>();
            foreach (var member in members)
            {
                lines.Add(string.Join("\t", _prefix, groupName, member.ActionText, member.DisplayName));
            }
            WriteLines(lines);
        }

        private void WriteLines(List<string> lines)
        {
            // The folder is concatenated directly, so it must end with a path separator; the file
            // name is the application name plus the date, e.g. DirectoryManager_yyyyMMdd.log.
            var path = _logFileFolder + _application + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            var text = new StringBuilder();
            // The header goes only into a file that does not exist yet; an empty list on a new day
            // still creates the file with just the header.
            if (!File.Exists(path))
            {
                text.AppendLine(_logFileHeader);
            }
            foreach (var line in lines)
            {
                text.AppendLine(line);
            }
            File.AppendAllText(path, text.ToString());
        }
    }
}
