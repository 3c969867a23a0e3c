/*
 * Mass mailings relations constants; with no explicit values, Owner is 0 and Sender is 11.
 */
namespace RestNet.Core;

public enum MassMailingsRelations
{
    Owner,
    Creator,
    Updater,
    Client_Responsability_Unit,
    Sales_Channel,
    Sales_Group,
    Sales_Location,
    Files,
    Esign_Documents,
    Campaign,
    Email_Template,
    Sender,
}
