using System;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace ServerManagerLibrary
{
    /// <summary>
    /// How the lines of a text log are split into entries (EntryPatternModel), with the command that
    /// tests the pattern against the log.
    /// </summary>
    public class EntryPatternViewModel : BaseViewModel
    {
        public EntryPatternViewModel(EntryPatternModel model, ICommand testCommand)
        {
            Model = model;
            TestCommand = testCommand;
        }

        public EntryPatternModel Model { get; }

        public ICommand TestCommand { get; }

        public string Error { get; private set; }

        /// <summary>
        /// A pattern that delimits lines needs a delimiter, and a regular expression must parse;
        /// the reason is kept in Error.
        /// </summary>
        public bool Validate()
        {
            Error = null;
            if (Model.DelimitLines && string.IsNullOrEmpty(Model.Delimiter))
                Error = Resources.VALIDATION_ERRORS;
            else if (Model.UseRegEx)
            {
                try
                {
                    new Regex(Model.Delimiter ?? "");
                }
                catch (ArgumentException ex)
                {
                    Error = ex.Message;
                }
            }
            NotifyPropertyChanged(nameof(Error));
            return Error == null;
        }
    }
}
