/*
 * QA templates relations: Invitation_Event is 0 and Answers is 1.
 */
namespace RestNet.Core;

public enum QATemplatesRelations
{
	Invitation_Event,
	Answers,
}
