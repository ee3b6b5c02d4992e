/*
 * Agent update request, identical in shape and validation to the create request.
 */
namespace AIManagement.Agents;

public class UpdateAgentDto : CreateAgentDto;
