/*
 * Holds the user's input for prediction and splits it into tokens whenever UserInput is set, so
 * the tokens always match the latest input. CommandToken gives the text of the first token and
 * LastToken gives the last token before a trailing EndOfInput. UserInput has to be set before
 * either is read, because _Tokens starts out null.
 */
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Language;

namespace garbedor.oracle
{
    public class Context
    {
        public conlib.ITextTerminal DebugTerm;
        public string TargetDir;


        string _UserInput;

        public string UserInput
        {
            get { return this._UserInput; }
            set { 
                _UserInput = value;
                // Tokens are rebuilt on every assignment, so reading them never re-parses.
                _Tokens = garbedor.CommandToken.FromString(_UserInput);
            
            }
        }

        public CommandToken[] _Tokens;

        //
        // Summary:
        //     Gets the first token from UserInput
        public string CommandToken {
            get { return _Tokens[0].Text; }
        }

        //
        // Summary:
        //     Gets the last token
        public CommandToken LastToken
        {
            get
            {
                // For tokens [cd, src, EndOfInput] this returns src, not the EndOfInput marker.
                if (_Tokens[_Tokens.Length - 1].Kind == TokenKind.EndOfInput)
                {
                    return _Tokens[_Tokens.Length - 2];
                }
                return _Tokens[_Tokens.Length - 1];
            }
        }



        public CommandToken[] Tokens
        {
            get { return _Tokens; }
        }

        private Context Parent;
    }

}
