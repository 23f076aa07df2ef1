using System;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>An agent failure whose message is meant for the user.</summary>
    public class AgentServiceException : Exception
    {
        public AgentServiceException(string message) : base(message)
        {
        }
    }
}
