/*
 * QA answers relations: Campaign, Contact, Qa and Event hold values 0 to 3.
 */
namespace RestNet.Core;

public enum QAAnswersRelations
{
	Campaign,
	Contact,
	Qa,
	Event,
}
