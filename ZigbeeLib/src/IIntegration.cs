/*
 * Declares the contract for an integration. It reads settings from a Nini config source and has a
 * Startup step. It accepts controller frames and requests, reports answers through an event, and
 * takes in answers raised by other integrations.
 */
using System.Collections.Generic;
using Nini.Config;

namespace ZigbeeLib
{
	public interface IIntegration
	{
        string Name { get; }
        string Response { get; }
        bool IsFinal { get; }
        bool IsFirst { get; set; }
        bool IgnoreAnswer { get; }
        void Settings(ConfigSourceBase config);
        void Startup();
        /// <summary>
        /// When callers omit type, it defaults to "VE"; each implementation decides what the
        /// returned bool means.
        /// </summary>
        bool ProcessPackage(string pcc, string frame, string type = "VE");
        bool MakeRequest(string request_type, Dictionary<string, string> parameters);

        event ZigbeeLib.AnswerReceviedByIntegrationEventHandler AnswerReceviedByIntegrationEvent;
        /// <summary>
        /// ответ с разрешения сервера
        /// </summary>
        /// <param name="pcc">ID контроллера</param>
        /// <param name="frame">полученный фрейм</param>
        /// <param name="type">тип ответа</param>
        /// <param name="answer">ответ</param>
        void ProcessAnswerFromAnotherIntegration(object sender, string pcc, string frame, string type, string answer);
    }
}
