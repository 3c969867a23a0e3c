/*
 * Mass events relations as enum constants with implicit values from 0 in declaration order, so
 * Owner is 0 and Staffs is 18.
 */
namespace RestNet.Core;

public enum MassEventsRelations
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
    Product,
    Space,
    Header_File,
    Rows,
    Payments,
    Receipts,
    Invoices,
    Products,
    Registrations,
    Staffs,
}
