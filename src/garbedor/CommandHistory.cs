using System;
using System.Collections.Generic;
using System.Text;
using System.Management.Automation.Language;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace garbedor
{
    /// <summary>
    /// Serialized as JSON, as part of a history entry.
    /// </summary>
    [DataContract]
    public class CommandToken
    {
        [DataMember]
        public TokenKind Kind;
        
        [DataMember]
        public string Text;
        
        [DataMember] 
        public TokenFlags Flags;

        /// <summary>
        /// Parse errors are ignored, so incomplete input still yields tokens.
        /// </summary>
        public static CommandToken[] FromString(string cmd)
        {
            Token[] tokens;
            ParseError[] errors;

            var t = System.Management.Automation.Language.Parser.ParseInput(cmd, out tokens, out errors);

            var _out = new CommandToken[tokens.Length];
            int idx = 0;
            foreach (var ct in tokens)
            {
                _out[idx] = new CommandToken {Flags = ct.TokenFlags, Kind = ct.Kind, Text = ct.Text};
                ++idx;
            }
            return _out;
        }

        public bool MaybeParameterName
        {
            get
            {
                // regular parameter have leading dashes
                if (Kind == TokenKind.Parameter)
                    return true;

                // if something follows a command, it might also be a parameter (without dash, not necessariliy though)
                if (Kind == TokenKind.StringLiteral || Kind == TokenKind.Generic)
                    return true;

                return false;
            }
        }

        public string AsParameterName 
        {
            get 
            {
                // Empty text is returned unchanged, because indexing it would throw.
                if (this.Text.Length == 0)
                    return Text;

                // Only one leading dash is removed: "-Path" becomes "Path".
                return (Text[0] == '-') ? Text.Substring(1) : Text;
            }
        }
    }

    [DataContract]
    public class HistoryEntry
    {
        // time the commands execution started
        [DataMember]
        internal DateTime Time;

        // duration of the command
        [DataMember]
        internal TimeSpan Duration;

        // command send to server
        [DataMember]
        internal string Command;

        // target dir AFTER command execution
        [DataMember]
        internal string TargetDir;

        // Tokens of the line
        [DataMember]
        internal CommandToken[] Tokens;

        // filled in, if enter was pressed on a history item
        [DataMember]
        internal string UserInput;

        // filled in, if enter was pressed on a history item, value >= 0
        [DataMember]
        internal int HistoryIndex;

        // Command was pseudo, e.g. real command was below visible screen, so we added fake
        // history entries because the screen doesn't show entries which arent't commands
        [DataMember]
        internal bool Pseudo;

        // PowerShell execution result, true on success, false if failed
        [DataMember]
        internal bool ExecutionStatus;

        // Identifier of garbedor instance that caused this command
        [DataMember]
        internal Guid Instance;
    }

    /// <summary>
    /// Keeps the history in memory and appends each entry to the file as one JSON line ending in
    /// CRLF.
    /// </summary>
    public class CommandHistory : ICommandHistoryReceiver, conlib.IHistoryProvider
    {
        public CommandHistory(string fileName)
        {
            _EolBytes = Encoding.UTF8.GetBytes("\r\n");
            _Filename = fileName;
            // A fresh Guid per instance, so entries from instances sharing the file can be told
            // apart.
            _Instance = Guid.NewGuid();

            // ReadWrite sharing lets several instances keep the same file open at once.
            _File = File.Open(_Filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

            // LoadFile returns true when any entry lacks tokens. The whole file is then rewritten
            // with tokens added.
            var dowWaveIPromisedHistoryFileVersionBump = LoadFile();
            if (dowWaveIPromisedHistoryFileVersionBump)
                UpdateFile();
        }

        /// <summary>
        /// Adds one command to the history list.
        /// </summary>
        public void Add(string cmd, ZHostCommandContext ctx)
        {
            // Blank commands are never recorded.
            if (string.IsNullOrWhiteSpace(cmd))
                return;

            var e = new HistoryEntry
                    {
                        Command = cmd,
                        Instance = _Instance,
                        TargetDir = ctx.TargetDir.ToLower(),
                        UserInput = ctx.HistoryIndex == -1 ? ctx.UserText : "",
                        HistoryIndex = ctx.HistoryIndex,
                        ExecutionStatus = ctx.ExecutionStatus,
                        Time = ctx.Time,
                        Duration= ctx.Duration
                    };
                
            if (cmd.Length > 0)
            {
                e.Tokens = CommandToken.FromString(cmd);
            }

            // Determine if we need to emit a pseudo cd-command
            if (IsRealCommand(e))
            {
                // The first real command only records its directory. A later real command in a
                // different directory than the last one gets a pseudo cd entry ahead of it.
                if (_LastRealCommandDir == null)
                    _LastRealCommandDir = e.TargetDir;
                else if (_LastRealCommandDir.CompareTo(e.TargetDir) != 0)
                    AddPseudoChangeDirectoryCommand(e.TargetDir);
                _LastRealCommandDir = e.TargetDir;
            }
             
            // add real command
            AppendEntry(e);
        }

        // <IHistoryProvider>
        public IEnumerable<HistoryEntry> Entries
        {
            get
            {
                return _List;
            }
        }
        // <IHistoryProvider>

        public conlib.IHistoryProvider Provider
        {
            get
            {
                return this;
            }
        }

        public Guid Instance
        {
            get
            {
                return _Instance;
            }
        }

        //
        // <IHistoryProvider>
        //

        int conlib.IHistoryProvider.Count
        {
            get { return _List.Count; }
        }

        string conlib.IHistoryProvider.this[int idx]
        {
            get { return _List[idx].Command;  }
        }

        //
        // <IHistoryProvider>
        //

        private void AddPseudoChangeDirectoryCommand(string targetDir)
        {
            System.Diagnostics.Trace.Write(string.Format("pseudo cd {0}", targetDir));
            var command = "cd " + targetDir;

            var e = new HistoryEntry
                    {
                        Command = command,
                        Instance = _Instance,
                        TargetDir = targetDir,
                        UserInput = "",
                        HistoryIndex = -1,
                        ExecutionStatus = true,
                        Time = DateTime.UtcNow,
                        Pseudo = true
                    };

            // The pseudo entry is tokenized like a typed cd, so IsRealCommand and the oracle both
            // treat it as cd.
            e.Tokens = CommandToken.FromString(command);
            
            AppendEntry(e);
        }

        private void AppendEntry(HistoryEntry e)
        {
            // The entry is added in memory first, then appended to the file, which is flushed on
            // every write.
            _List.Add(e);

            var ascii = EntryToString(e);
            AppendFile(ascii);
        }

        private bool IsRealCommand(HistoryEntry e)
        {
            // An entry with no tokens counts as a real command.
            if (e.Tokens.Length == 0)
                return true;

            return string.Compare(e.Tokens[0].Text, "cd", true) != 0;
        }

        // PRIVATE
        private bool LoadFile()
        {
            bool hasMissingTokens = false;

            // Reading starts at the current position, so only bytes not yet read are parsed.
            var curPos = _File.Position;
            var len = _File.Length;

            // Quick check if everything is read already
            if (len == 0 || curPos == len)
                return false;

            var fileSize = len - curPos;

            var tmp = new byte[fileSize];
            _File.Read(tmp, 0, tmp.Length);

            // parse entries byte by byte looking for EOLs
            int lastEol = 0;
            // The loop stops one byte early because each check also reads i + 1.
            for (int i = 0; i < tmp.Length - 1; ++i)
            {
                if ((tmp[i] == 0x0d) && (tmp[i + 1] == 0x0a))
                {
                    HistoryEntry e = LoadEntry(tmp, lastEol, i - lastEol);
                    // Lines that fail to deserialize are dropped without stopping the load.
                    if (e != null)
                    {
                        if (e.Tokens == null)
                            hasMissingTokens = true;

                        _List.Add(e);
                    }
                    // Skips both CR and LF, so the next entry starts after the pair.
                    lastEol = i + 2;
                    ++i;
                }
            }

            // A last line without a trailing CRLF is still parsed.
            if (lastEol < tmp.Length)
            {
                HistoryEntry e = LoadEntry(tmp, lastEol, tmp.Length - lastEol);
                if (e != null)
                {
                    if (e.Tokens == null)
                        hasMissingTokens = true;

                    _List.Add(e);
                }
            }

            return hasMissingTokens;
        }

        /// <summary>
        /// Hacks for previous client versions get corrected here.
        /// 
        /// This shoud never have happened, but we had to swap versions before the history format changes.
        /// So now we have polluted history files in the wild. 
        /// </summary>
        private void UpdateFile()
        {
            foreach (var hist in _List)
            {
                hist.Tokens = CommandToken.FromString(hist.Command);
            }

            // prepare ouput for saveing
            _File.Close();
            // Any previous .bak is replaced. The current file is moved aside, so its old contents
            // survive if the rewrite fails.
            System.IO.File.Delete(_Filename + ".bak");
            System.IO.File.Move(_Filename, _Filename + ".bak");

            // CreateNew would fail if the file existed; the move has just freed the name.
            _File = File.Open(_Filename, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
             
            foreach (var hist in _List)
            {
                var line = EntryToString(hist);
                AppendFile(line);
            }
        }

        // PRIVATE
        private void AppendFile(string entry)
        {
            var bytes = Encoding.UTF8.GetBytes(entry);

            // Appended at the file's end, past what other instances have written since.
            _File.Seek(0, SeekOrigin.End);
            _File.Write(bytes, 0, bytes.Length);
            // The CRLF terminator is what LoadFile splits on.
            _File.Write(_EolBytes, 0, _EolBytes.Length);
            _File.Flush();
        }

        private HistoryEntry LoadEntry(byte[] data, int index, int len)
        {
            var tmp = new byte[len];
            System.Array.Copy(data, index, tmp, 0, len);

            MemoryStream s = new MemoryStream(tmp, false);
            try
            {
                return _Ser.ReadObject(s) as HistoryEntry;
            }
            catch (SerializationException)
            {
                // This might happen, if someone has tinkered with the contents ...
                return null;
            }
        }

        private string EntryToString(HistoryEntry e)
        {
            var s = new MemoryStream();
            _Ser.WriteObject(s, e);
            // The stream must be rewound before being read back as text.
            s.Seek(0, SeekOrigin.Begin);
            var sw = new StreamReader(s);

            var line = sw.ReadToEnd();
            return line;
        }

        private byte[] _EolBytes;
        private List<HistoryEntry> _List = new List<HistoryEntry>();
        private string _Filename;
        private FileStream _File;
        private Guid _Instance;

        private DataContractJsonSerializer _Ser = new DataContractJsonSerializer(typeof(HistoryEntry));
        private string _LastRealCommandDir;

    }
}
