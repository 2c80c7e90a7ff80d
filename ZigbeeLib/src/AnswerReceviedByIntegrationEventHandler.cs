/*
 * Declares the callback signature for an answer tied to a pcc, frame, type and answer text.
 */
namespace ZigbeeLib
{
    public delegate void AnswerReceviedByIntegrationEventHandler(object sender, string pcc, string frame, string type, string answer);
}
