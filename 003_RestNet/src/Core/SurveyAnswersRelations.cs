/*
 * Survey answers relations: Survey, Contact and Source_Entity are 0, 1 and 2.
 */
namespace RestNet.Core;

public enum SurveyAnswersRelations
{
	Survey,
	Contact,
	Source_Entity,
}
