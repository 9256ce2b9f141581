using System;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;

namespace garbedor.cmdlets
{
	/// <summary>
	/// Output of Get-CompletionResult. InputCompletionPos is the character offset in the input
	/// where the completed text begins.
	/// </summary>
	public class CompletionResultOutput
	{
		public IEnumerable<CompletionResult> ExactFileCompletion;
		public IEnumerable<CompletionResult> ExactCommandCompletion;
		public IEnumerable<CompletionResult> FuzzyCommandCompletion;
		public int TokenPos;
		public int InputCompletionPos;
	}

	[Cmdlet(VerbsCommon.Get, "CompletionResult",
		SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None,
		DefaultParameterSetName = "KeyBinding")]
	public class GetCompletionResultCommand : PSCmdlet
	{
		[Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true,
			HelpMessage = "Input string")]
		public string Input { get; set; }

		protected override void BeginProcessing()
		{
		}

		protected override void ProcessRecord()
		{
			WriteObject(MakeOutput());
		}

		private CompletionResultOutput MakeOutput()
		{
			// Empty input, or input that parses to no tokens, writes null instead of an output
			// object, so callers must handle null.
			if (Input.Length == 0) { return null; }

			var token0 = new Token[0]{};
			var error0 = new ParseError[0]{};
			Parser.ParseInput(Input, out token0, out error0);
			if (token0.Length == 0) { return null; }

			var last = FindLastCommandIndex(token0);
			var output = new CompletionResultOutput();
			// Completes as a command or file name in two cases: no command name was found, and the
			// whole input is completed, or the command name is the last token before EndOfInput,
			// and that name is completed from where it starts. && binds tighter than ||.
			if (last == -1 || last + 1 < token0.Length && token0[last + 1].Kind == TokenKind.EndOfInput)
			{
				var name = last == -1 ? Input : token0[last].Text;
				output.InputCompletionPos = last == -1 ? 0 : token0[last].Extent.StartOffset;
				output.ExactFileCompletion = CompletionCompleters.CompleteFilename(name);
				output.ExactCommandCompletion = CompletionCompleters.CompleteCommand(name);
				// The "?*" prefix requires at least one character before the typed text, so this
				// finds commands whose names contain the input past their start.
				output.FuzzyCommandCompletion = CompletionCompleters.CompleteCommand("?*" + name);
			}
			else if (token0.Length >= 3)
			{
				// The token before EndOfInput is the word being typed. For example, "cd Win" gives
				// [cd, Win, EndOfInput], so the word is "Win". Fewer than three tokens leaves
				// every completion null.
				var word = token0[token0.Length - 2].Text;
				// The word is replaced from where its token starts.
				output.InputCompletionPos = token0[token0.Length - 2].Extent.StartOffset;
				output.ExactFileCompletion = CompletionCompleters.CompleteFilename(word);
			}

			return output;
		}

		private int FindLastCommandIndex(Token[] tokens)
		{
			// Scans backward. A pipe reached before any command name means the last pipeline
			// segment has no command yet.
			for (var i = tokens.Length - 1; i >= 0; --i)
			{
				if (tokens[i].Kind == TokenKind.Pipe) { return -1; }
				// Compares the flags for equality, so only tokens whose flags are exactly
				// CommandName count.
				if (tokens[i].TokenFlags == TokenFlags.CommandName) { return i; }
			}
			return -1;
		}
	}
}
