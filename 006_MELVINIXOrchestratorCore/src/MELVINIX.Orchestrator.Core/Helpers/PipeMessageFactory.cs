/*
 * Builds named-pipe messages for progress, commands, results and acknowledgements, each stamped
 * with the current UTC time and a payload serialized through JsonHelper.SerializeElement. The
 * progress, command and two-argument result methods generate a fresh correlation id for each
 * message, so only the acknowledgement and the explicit-correlation result overload tie a reply to
 * an earlier message. The operation id always comes unchanged from the caller or from the request.
 */
using MELVINIX.Common.Communication.NamedPipes;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using MELVINIX.Orchestrator.Core.Models;
using System;

namespace MELVINIX.Orchestrator.Core.Helpers
{
    /// <summary>
    /// Central place to construct PipeMessage instances. Ensures consistent
    /// operation ids and correlation ids across Core and Orchestrator.
    /// </summary>
    public static class PipeMessageFactory
    {
        public static PipeMessage CreateProgress(string operationId, ProgressPayload payload)
        {
            var correlationId = Guid.NewGuid().ToString();
            return Create(payload, MessageType.Progress, operationId, correlationId);
        }

        public static PipeMessage CreateCommand(string operationId, OrchestratorCommand command)
        {
            var correlationId = Guid.NewGuid().ToString();
            return Create(command, MessageType.Request, operationId, correlationId);
        }

        public static PipeMessage CreateResult(string operationId, OrchestratorResult result)
        {
            var correlationId = Guid.NewGuid().ToString();
            return Create(result, MessageType.Response, operationId, correlationId);
        }

        /// <summary>
        /// Use this overload to answer a specific request: the caller's correlation id is kept
        /// instead of generating a new one.
        /// </summary>
        public static PipeMessage CreateResult(string operationId, string correlationId, OrchestratorResult result)
        {
            return Create(result, MessageType.Response, operationId, correlationId);
        }

        /// <summary>
        /// Creates an acknowledgement message for an incoming request.
        /// The response inherits the operation context from the original request.
        /// </summary>
        public static PipeMessage CreateAcknowledgement(PipeMessage requestMessage, AcknowledgementPayload payload)
        {
            // Copies both ids from the request, so the sender can match this acknowledgement to
            // what it sent.
            return Create(payload, MessageType.Acknowledgement, requestMessage.OperationId, requestMessage.CorrelationId);
        }

        private static PipeMessage Create<T>(T payload, MessageType messageType, string operationId, string correlationId)
        {
            return new PipeMessage
            {
                OperationId = operationId,
                CorrelationId = correlationId,
                MessageType = messageType,
                Timestamp = DateTime.UtcNow,
                Payload = JsonHelper.SerializeElement(payload)
            };
        }
    }
}
