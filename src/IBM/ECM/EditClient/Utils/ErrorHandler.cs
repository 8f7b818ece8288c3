/*
 * Shows message boxes, using the product name as the default caption and right-to-left layout for
 * Arabic and Hebrew UI cultures. The ShowError overloads all lead to ShowMessage with an OK button
 * and a hand icon, then log the message and any exception. The Yes/No and OK/Cancel helpers only
 * choose the buttons.
 */
using IBM.ECM.EditClient.XML;
using log4net;
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;

namespace IBM.ECM.EditClient.Utils
{
	public class ErrorHandler
	{
		private static readonly ILog sLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static void ShowError(Exception ex)
		{
			ShowError(ex.Message, ex);
		}

		public static void ShowError(string message)
		{
			ShowError(message, null);
		}

		public static void ShowError(string message, Exception ex)
		{
			String messageText = message;
			ShowMessage(messageText, null, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
			// Logged only after the box is closed, since MessageBox.Show blocks until the user
			// dismisses it.
			sLog.Error(message, ex);
		}

		public static DialogResult ShowMessage(string messageText, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			DialogResult result;

			// The culture comes from the calling thread, so a worker thread gets right-to-left
			// layout only if its own UI culture is Arabic or Hebrew.
			CultureInfo cultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;

			if (String.IsNullOrEmpty(caption))
			{
				caption = global::EditClient.Properties.Resources.ProductName;
			}

			if (cultureInfo.TwoLetterISOLanguageName == "ar" || cultureInfo.TwoLetterISOLanguageName == "he")
			{
				result = MessageBox.Show(messageText, caption, buttons, icon, defaultButton, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
			}
			else
			{
				result = MessageBox.Show(messageText, caption, buttons, icon, defaultButton);
			}
			return result;
		}

		public static DialogResult ShowYesNoMessage(string messageText, string caption, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			return ShowMessage(messageText, caption, MessageBoxButtons.YesNo, icon, defaultButton);
		}

		public static DialogResult ShowOKCancelMessage(string messageText, string caption, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
		{
			return ShowMessage(messageText, caption, MessageBoxButtons.OKCancel, icon, defaultButton);
		}
	}
}
