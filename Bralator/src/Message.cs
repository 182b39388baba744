/*
 * Wraps MessageBox.Show so every box carries the same caption and an icon matching its kind. The
 * plain notices offer only OK and return nothing, while the question variants return the
 * MessageBoxResult the user picked, so callers can branch on Yes, No or Cancel.
 */
using System.Windows;

namespace Bralator
{
    /// <summary>
    /// The program's message boxes.
    /// </summary>
    public static class Message
    {
        /// <summary>
        /// Title of every box shown from here.
        /// </summary>
        private const string Caption = "Bralator";

        public static void Error(string text)
        {
            MessageBox.Show(text, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void Warning(string text)
        {
            MessageBox.Show(text, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void Info(string text)
        {
            MessageBox.Show(text, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Asks Yes or No under an error icon; the caller decides what Yes means.
        /// </summary>
        public static MessageBoxResult ErrorQuestion(string text)
        {
            return MessageBox.Show(text, Caption, MessageBoxButton.YesNo, MessageBoxImage.Error);
        }

        public static MessageBoxResult WarningQuestion(string text)
        {
            return MessageBox.Show(text, Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        }

        public static MessageBoxResult QuestionYN(string text)
        {
            return MessageBox.Show(text, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        /// <summary>
        /// Cancel is a third answer, so callers must handle it besides Yes and No.
        /// </summary>
        public static MessageBoxResult QuestionYNC(string text)
        {
            return MessageBox.Show(text, Caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        }
    }
}
