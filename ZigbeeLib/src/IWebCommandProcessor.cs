/*
 * Internal contract for web commands: executing one from string parameters, handling controller
 * packages, reporting status and cancelling.
 */
using System.Collections.Generic;

namespace ZigbeeLib
{
	internal interface IWebCommandProcessor
	{
		void ExecuteCommand(Controller sender, Dictionary<string, string> parameters);
		void ProcessPacakage(object sender, PccPackage pcc);
		void GetStatus (object sender); //запрос статуса
        void CancelCommand(object sender);
	}
}
