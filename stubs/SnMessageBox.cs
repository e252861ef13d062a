// Stand-in for the outside library SnMessageBox (not in the repository, served by no registry):
// message boxes whose texts come from a XAML resource of the calling program, keyed by message code.
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace SnMessageBox
{
    public class MessageBox
    {
        private ResourceDictionary messages;

        /// <summary>
        /// Reads the entry program's manifest resource of that name, a ResourceDictionary of
        /// message texts keyed by message code.
        /// </summary>
        public static MessageBox LoadFromMessageXamlResource(string resourceName)
        {
            using (var stream = Assembly.GetEntryAssembly().GetManifestResourceStream(resourceName))
            {
                return new MessageBox { messages = (ResourceDictionary)XamlReader.Load(stream) };
            }
        }

        /// <summary>
        /// Formats the code's text with the arguments and shows it, owned by the window when one is
        /// given. The code is the caption.
        /// </summary>
        public MessageBoxResult Show(Window owner, string messageId, params object[] args)
        {
            string text = string.Format((string)messages[messageId], args);
            if (owner == null)
            {
                return System.Windows.MessageBox.Show(text, messageId);
            }
            return System.Windows.MessageBox.Show(owner, text, messageId);
        }
    }
}
