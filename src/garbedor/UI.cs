/*
 * Implements the interactive parts of a PowerShell host on a text terminal. PromptView reads each
 * line by handing input focus to its own line editor and waiting for the result. On top of that it
 * builds field prompts with type conversion, array entry and choice menus. ZUI is the host user
 * interface: every prompt or read creates a new PromptView on the current terminal, and output
 * calls go straight to that terminal. Setting ZUI.TextTerm also retargets its raw UI, so both
 * write to the same terminal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Text;
using conlib;
using s = conlib.StockObjects;

using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace garbedor
{
    public class PromptView
    {
        /// <summary>
        /// Its Focus is swapped to the editor for the span of each ReadLine and then restored.
        /// </summary>
        private InputQueue _InputQueue;
        private ITextTerminal _TextTerm;
        private LineEditor _Editor;

        public PromptView(ITextTerminal textTerm, InputQueue queue)
        {
            _TextTerm = textTerm;
            _Editor = new LineEditor(_TextTerm);
            _InputQueue = queue;
        }

        /// <summary>
        /// Returns null on success, with output set to the converted value. On
        /// PSInvalidCastException it traces the message, returns the exception and leaves output as
        /// the raw input string. Other exception types are not caught. The invariant culture means
        /// "1.5" reads as one and a half whatever the user's locale.
        /// </summary>
        private static PSInvalidCastException TryConvertTo(Type type, string input, out object output)
        {
            output = input;
            try
            {
                output = LanguagePrimitives.ConvertTo(input, type, CultureInfo.InvariantCulture);
                return null;
            }
            catch (PSInvalidCastException ex)
            {
                Trace.Write(ex.Message);
                return ex;
            }
        }

        /// <summary>
        /// Prompts for one value until it is usable and wraps it in a PSObject. A PSCredential type
        /// returns null at once without prompting, and Show ends an array field on that null.
        /// </summary>
        private PSObject GetSingle(string caption, string message, string prompt, string help, PSObject psDefault, Type type)
        {
            if (null != type && type.Equals(typeof(PSCredential)))
            {
                return null;
            }

            // Only a failed conversion goes round again: help and prompt are written anew, then
            // another line is read.
            while (true)
            {
                if (!string.IsNullOrEmpty(help))
                    _TextTerm.WriteLine(help);
                _TextTerm.Write(string.Format("{0}: ", prompt));

                if (null != type && typeof(SecureString).Equals(type))
                {
                    string val = "";
                    return PSObject.AsPSObject(val);
                }

                string input = ReadLine();
                // Conversion is tried only when a type is known and the line is not empty.
                // Otherwise the raw text is returned, so an empty line yields an empty string,
                // which Show uses to end an array.
                if (type != null && input.Length > 0)
                {
                    object val;
                    PSInvalidCastException result = TryConvertTo(type, input, out val);
                    // On failure, a format or overflow cause gets a short message naming the full
                    // type name, and any other cause shows its own message; then the loop asks
                    // again.
                    if (result == null)
                        return PSObject.AsPSObject(val);
                    else if (result.InnerException is FormatException || result.InnerException is OverflowException)
                        _TextTerm.WriteLine(String.Format("Cannot recognize \"{0}\" as a {1} due to a format error.", input, type.FullName));
                    else
                        _TextTerm.WriteLine(result.Message);
                }
                else
                {
                    if (input.Length == 0)
                    {
                        return PSObject.AsPSObject(string.Empty);
                    }
                    else
                        return PSObject.AsPSObject(input);
                }
            }
        }

        /// <summary>
        /// Writes caption and message once, then fills one entry per field, keyed by field name; a
        /// later field with the same name overwrites an earlier one. Array fields are entered one
        /// element at a time. For a field labelled Names of type string[], the prompts are
        /// "Names[0]: " then "Names[1]: ", and entering a, b, then an empty line stores an array of
        /// two.
        /// </summary>
        public Dictionary<string, PSObject> Show(string caption, string message, Collection<FieldDescription> descriptions)
        {
            if (!string.IsNullOrEmpty(caption) )
            {
                _TextTerm.WriteLine(caption);
            }

            if (!string.IsNullOrEmpty(message))
            {
                _TextTerm.WriteLine(message);
            }

            Dictionary<string, PSObject> results = new Dictionary<string, PSObject>();
            foreach (FieldDescription fieldDescription in descriptions)
            {
                // Type.GetType returns null for a name it cannot resolve; the field is then read
                // as plain text with no conversion.
                Type fieldType = Type.GetType(fieldDescription.ParameterAssemblyFullName);
                string label = string.IsNullOrEmpty(fieldDescription.Label) ? fieldDescription.Name : fieldDescription.Label;
                if (fieldType != null && fieldType.IsArray)
                {
                    fieldType = fieldType.GetElementType();
                    var list = new List<PSObject>();
                    int i = 0;
                    while (true)
                    {
                        PSObject data = GetSingle(caption, message, string.Format("{0}[{1}]", label, i++), fieldDescription.HelpMessage, fieldDescription.DefaultValue, fieldType);
                        // An empty line, or null from a credential field, ends the list without
                        // adding to it, so an empty array is possible.
                        if (data == null || (data.BaseObject is string) && ((string)data.BaseObject).Length <= 0)
                            break;

                        list.Add(data);
                    }

                    results[fieldDescription.Name] = PSObject.AsPSObject(list.ToArray());
                }
                else
                {
                    results[fieldDescription.Name] = GetSingle(caption, message, label, fieldDescription.HelpMessage, fieldDescription.DefaultValue, fieldType);
                }
            }

            return results;
        }

        /// <summary>
        /// Lists the choices with their hot keys and the default, then reads a line until it names
        /// a choice by label or hot key, ignoring case; an empty line takes the default.
        /// </summary>
        public int ShowChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            if (!string.IsNullOrEmpty(caption))
                _TextTerm.WriteLine(caption);
            if (!string.IsNullOrEmpty(message))
                _TextTerm.WriteLine(message);

            // An out-of-range default, such as -1, means there is no default: the hint is left out
            // and an empty line just asks again.
            bool hasDefault = defaultChoice >= 0 && defaultChoice < choices.Count;
            var keys = new string[choices.Count];
            var labels = new string[choices.Count];
            var line = new StringBuilder();
            for (int i = 0; i < choices.Count; i++)
            {
                // "&Yes" has the hot key Y.
                int amp = choices[i].Label.IndexOf('&');
                labels[i] = choices[i].Label.Replace("&", "");
                // With no '&', or one at the very end, the whole label serves as the key;
                // otherwise the character after it, upper-cased, does. For "&No" this gives key N,
                // label No and the text "[N] No  ".
                keys[i] = amp >= 0 && amp + 1 < choices[i].Label.Length ? choices[i].Label.Substring(amp + 1, 1).ToUpper() : labels[i];
                line.AppendFormat("[{0}] {1}  ", keys[i], labels[i]);
            }
            if (hasDefault)
                line.AppendFormat("(default is \"{0}\")", keys[defaultChoice]);

            // The loop ends only on a match or an accepted empty line, and it prints the choice
            // line again on each pass.
            while (true)
            {
                _TextTerm.Write(line + ": ");
                string input = ReadLine().Trim();
                if (input.Length == 0 && hasDefault)
                    return defaultChoice;
                // Choices are tried in order, so if two share a key or label, the lower index
                // wins.
                for (int i = 0; i < choices.Count; i++)
                {
                    if (string.Compare(input, keys[i], true) == 0 || string.Compare(input, labels[i], true) == 0)
                        return i;
                }
            }
        }

        /// <summary>
        /// Gives the editor input focus, blocks the calling thread on the editor's ReadLine task,
        /// then restores the earlier focus. Every line that PromptView reads goes through here.
        /// </summary>
        internal string ReadLine()
        {
            IKeyInputHandler saved = _InputQueue.Focus;
            _InputQueue.Focus = _Editor;

            Task<string> readTask = _Editor.ReadLine();
            readTask.Wait();
            _InputQueue.Focus = saved;
            return readTask.Result;            
        }
    }

    class ZUI : PSHostUserInterface
    {
        private InputQueue _InputQueue;
        private ZRawUI _RawUI;
        private ITextTerminal _TextTerm;

        public ZUI(ITextTerminal textTerm, InputQueue inputQueue)
        {
            _RawUI = new ZRawUI(textTerm);
            _TextTerm = textTerm;
            _InputQueue = inputQueue;
        }

        public ITextTerminal TextTerm
        {
            get { return _TextTerm; }
            // Also retargets the raw UI. ZHost uses this to send host output to the prompt
            // terminal while the prompt function runs, and then back.
            set { _TextTerm = value; _RawUI.TextTerm = value;  }
        }

        public override PSHostRawUserInterface RawUI
        {
            get { return _RawUI; }
        }

        /// <summary>
        /// Each prompt uses a new PromptView, and so a new LineEditor, on whichever terminal is
        /// current.
        /// </summary>
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            var view = new PromptView(_TextTerm, _InputQueue);
            return view.Show(caption, message, descriptions);
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices,
                                            int defaultChoice)
        {
            var view = new PromptView(_TextTerm, _InputQueue);
            return view.ShowChoice(caption, message, choices, defaultChoice);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName,
                                                         string targetName, PSCredentialTypes allowedCredentialTypes,
                                                         PSCredentialUIOptions options)
        {
            throw new NotImplementedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName,
                                                         string targetName)
        {
            throw new NotImplementedException();
        }

        public override string ReadLine()
        {
            // Reads a line on the terminal through the input queue, as Prompt does.
            return new PromptView(_TextTerm, _InputQueue).ReadLine();
        }

        /// <summary>
        /// The line is read as plain text, then copied one character at a time into the
        /// SecureString.
        /// </summary>
        public override SecureString ReadLineAsSecureString()
        {
            string line = new PromptView(_TextTerm, _InputQueue).ReadLine();
            var str = new SecureString();
            for (int i = 0; i < line.Length; i++)
            {
                str.AppendChar(line[i]);
            }
            return str;
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            _TextTerm.Write(s.Attr(foregroundColor, backgroundColor), value);
        }

        public override void Write(string value)
        {
            _TextTerm.Write(value);
        }

        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            _TextTerm.WriteLine(s.Attr(foregroundColor, backgroundColor), value);
        }

        public override void WriteLine()
        {
            _TextTerm.WriteLine(string.Empty);
        }

        public override void WriteLine(string value)
        {
            _TextTerm.WriteLine(value);
        }

        public override void WriteErrorLine(string value)
        {
            // Error and debug lines share red on the console's current background color; verbose
            // and warning lines below share yellow.
            _TextTerm.WriteLine(s.Attr(ConsoleColor.Red, System.Console.BackgroundColor), value);
        }

        public override void WriteDebugLine(string value)
        {
            _TextTerm.WriteLine(s.Attr(ConsoleColor.Red, System.Console.BackgroundColor), value);
        }

        public override void WriteVerboseLine(string value)
        {
            _TextTerm.WriteLine(s.Attr(ConsoleColor.Yellow, System.Console.BackgroundColor), value);
        }

        public override void WriteWarningLine(string value)
        {
            _TextTerm.WriteLine(s.Attr(ConsoleColor.Yellow, System.Console.BackgroundColor), value);
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
        }

    }
}
