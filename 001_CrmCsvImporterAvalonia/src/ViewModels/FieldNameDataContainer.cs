/*
 * Pairs a database field name with a display name as observable properties, each defaulting to
 * empty. Equality, hashing and the == and != operators look only at DatabaseName, ignoring case,
 * so "Email" and "EMAIL" match whatever their UiName.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterAvalonia.ViewModels;

public partial class FieldNameDataContainer : ObservableObject, IEquatable<FieldNameDataContainer>
{
  [ObservableProperty]
  private string databaseName = "";

  [ObservableProperty]
  private string uiName = "";

  public bool Equals(FieldNameDataContainer? other)
  {
    return other != null && StringComparer.OrdinalIgnoreCase.Equals(this.DatabaseName, other.DatabaseName);
  }

  public override bool Equals(object? obj)
  {
    return this.Equals(obj as FieldNameDataContainer);
  }

  public override int GetHashCode()
  {
    // A null DatabaseName hashes like an empty string.
    return StringComparer.OrdinalIgnoreCase.GetHashCode(DatabaseName ?? "");
  }


  public static bool operator ==(FieldNameDataContainer? left, FieldNameDataContainer? right) => object.Equals(left, right);
  public static bool operator !=(FieldNameDataContainer? left, FieldNameDataContainer? right) => !object.Equals(left, right);
}
