/*
 * Declares two memberless marker attributes that can be applied only to properties.
 */
using System;

namespace CrmCsvImporterAvalonia.ViewModels;

[AttributeUsage(AttributeTargets.Property)]
public class SaveSettingAttribute : Attribute
{
}
[AttributeUsage(AttributeTargets.Property)]
public class SaveSettingGlobalAttribute : Attribute
{
}
