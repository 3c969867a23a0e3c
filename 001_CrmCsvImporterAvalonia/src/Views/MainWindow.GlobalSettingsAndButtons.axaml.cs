/*
 * Loads persisted global settings into the view model and handles several toolbar and per-column
 * buttons on the main window. LoadSavedGlobalSettings reads a JSON object of name-to-value pairs
 * and, when asked, copies matching values onto view-model properties marked for global saving. The
 * button handlers run the app update, retry the CRM login, fill a column map's regex, and switch
 * verbose UI logging through a static flag.
 */
namespace CrmCsvImporterAvalonia.Views;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CrmCsvImporterAvalonia.ViewModels;
using CrmCsvImporterLibrary;
using CsvHelper;
using CsvHelper.Configuration;
using Serilog;
using Serilog.Events;
using ILogger = Serilog.ILogger;
using Velopack;

public partial class MainWindow : Window
{
    /// <summary>
    /// Volatile so that threads other than the UI thread see the latest checkbox value without
    /// taking a lock.
    /// </summary>
    public static volatile bool UiVerboseEnabled = false;
    
    // These are the Crm internal module names.
    public static List<string> ValidModuleNames = new List<string>(){
        "accounts",
        "activities",
        "billing_companies",
        "billing_company_banks",
        "campaign_unsubscriptions",
        "campaigns",
        "contacts",
        "content_templates",
        "contract2_rows",
        "contract2s",
        "email_templates",
        "faqs",
        "invoice_rows",
        "invoices",
        "leads",
        "mass_event_registration_groups",
        "mass_event_registrations",
        "mass_event_rows",
        "mass_event_staffs",
        "mass_events",
        "mass_mailings",
        "organizations",
        "payments",
        "plan_areas",
        "plan_rows",
        "plan_types",
        "plans",
        "portal_users",
        "potentials",
        "price_books",
        "product_bundles",
        "product_prices",
        "product_taxes",
        "products",
        "projects",
        "purchase_order_rows",
        "purchase_orders",
        "quote_rows",
        "quotes",
        "receipt_rows",
        "receipts",
        "relations",
        "sales_order_rows",
        "sales_orders",
        "spaces",
        "surveys",
        "tickets",
        "vendors",
        "warehouse_product_stocks",
        "warehouses",
    };
    
    /// <summary>
    /// Returns null when the file is missing or holds a JSON null. Otherwise it returns every
    /// stored pair, including keys that match no property. Passing applySettings as false only
    /// reads the file, and malformed JSON throws.
    /// </summary>
    public Dictionary<string, JsonElement>? LoadSavedGlobalSettings(bool applySettings)
    {
        string filePath = GetGlobalSettingsFilePath();
        if (!File.Exists(filePath)) return null;
        
        string json = File.ReadAllText(filePath);
        Dictionary<string, JsonElement>? values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

        if (values != null && applySettings)
        {
            Type typeInfo = _viewModel.GetType();
            // Only properties that carry SaveSettingGlobalAttribute and have a key in the file are
            // set, so missing keys keep their current values. A value that cannot convert to the
            // property type throws partway through, leaving earlier properties already set.
            foreach (PropertyInfo prop in typeInfo.GetProperties())
            {
                if (prop.GetCustomAttribute<SaveSettingGlobalAttribute>() != null)
                {
                    if (values.TryGetValue(prop.Name, out JsonElement value))
                    {
                        prop.SetValue(_viewModel, value.Deserialize(prop.PropertyType));
                    }
                }
            }
        }
        
        return values;
    }
    
    /// <summary>
    /// The handler is async void, so the catch logs failures instead of letting them escape to the
    /// dispatcher.
    /// </summary>
    private async void UpdateButton_Clicked(object sender, RoutedEventArgs e)
    {
        try
        {
            await UpdateMyApp();
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, ex.ToString(), true);
        }
    }
    
    private async void TestLoginButton_Clicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Resets the saved manager before GetCrmManager runs, so the login test does not start
            // from the previously saved instance.
            _savedCrmManager = null;
            await GetCrmManager();
        }
        catch (Exception ex)
        {
            await LogCustom(LogEventLevel.Error, $"CRM login failed. Exception: {ex}", true);
        }
    }
    
    private void EmailRegexButton_Clicked(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row's column map; clicks from any other context are
        // ignored.
        if (sender is Control control && control.DataContext is ColumnNameSelectable map)
        {
            map.RegexString = EmailRegex;
        }
    }

    private void PhoneRegexButton_Clicked(object sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is ColumnNameSelectable map)
        {
            // The unanchored pattern has an optional plus sign and a 1–3 digit country code, then
            // an optional 1–4 digit area code in optional parentheses. Two 3–4 digit groups
            // follow, with optional spaces or hyphens between parts. For example, "+358 (40) 123
            // 4567" matches.
            map.RegexString = @"\+?\d{1,3}?[\s\-]?(?:\(?\d{1,4}\)?[\s\-]?)?\d{3,4}[\s\-]?\d{3,4}";
        }
    }
    
    private void CheckBox_IsCheckedChanged(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb)
        {
            // IsChecked is nullable, so the indeterminate state counts as off.
            UiVerboseEnabled = cb.IsChecked ?? false;
        }
    }
}
