/*
 * Models a table that takes part in a link, and the equality conditions that join the tables.
 * LinkedTable is a read-only record of the table, its From text, its alias and its selectable
 * columns. Each TableLinkItem holds one left column, one right column and a join index. Any change
 * to these three makes the owning view model rebuild its SQL.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravonix.Reports.Data;

namespace Dravonix.Reports.Designer.ViewModels;

/// <summary>Una tabla que participa del vínculo, con las columnas a elegir.</summary>
public sealed class LinkedTable
{
    public LinkedTable(SchemaTable table, string from, string alias, IReadOnlyList<string> columns)
    {
        Table = table;
        From = from;
        Alias = alias;
        Columns = columns;
    }

    public SchemaTable Table { get; }
    public string From { get; }
    public string Alias { get; }
    public IReadOnlyList<string> Columns { get; }
    /// <summary>
    /// For example, a table displayed as "Orders" with 3 columns shows "Orders  (3 campos)", with
    /// two spaces before the parenthesis.
    /// </summary>
    public string Display => $"{Table.Display}  ({Columns.Count} campos)";
}

/// <summary>Una condición de igualdad entre una columna de cada tabla.</summary>
public partial class TableLinkItem : ObservableObject
{
    private readonly LinkTablesViewModel _owner;

    [ObservableProperty] private string _left;
    [ObservableProperty] private string _right;
    [ObservableProperty] private int _joinIndex;

    /// <summary>
    /// The constructor assigns the backing fields directly, so the change hooks don't run and
    /// BuildSql isn't called while the item is being created.
    /// </summary>
    public TableLinkItem(LinkTablesViewModel owner, string left, string right)
    {
        _owner = owner;
        _left = left;
        _right = right;
    }

    /// <summary>
    /// Both column pickers read the owner's current column list on every access.
    /// </summary>
    public IReadOnlyList<string> Choices => _owner.AllColumns;

    partial void OnLeftChanged(string value) => _owner.BuildSql();
    partial void OnRightChanged(string value) => _owner.BuildSql();
    partial void OnJoinIndexChanged(int value) => _owner.BuildSql();

    [RelayCommand] private void Remove() => _owner.RemoveLink(this);
}
