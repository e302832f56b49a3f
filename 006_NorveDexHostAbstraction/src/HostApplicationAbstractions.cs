/*
 * Declares host-neutral interfaces for a spreadsheet host. An application opens and finds
 * workbooks, workbooks hold worksheets, worksheets hand out ranges by cell or address, and ranges
 * read and write single values or two-dimensional blocks. IHostChannel adds status text, prompts,
 * a beep and raw COM invocation.
 */
using System;

namespace NorveDex.HostAbstraction
{
    public enum HostKind
    {
        /// <summary>
        /// Listed first, so it is the value of an uninitialized HostKind.
        /// </summary>
        Unknown,
        Wps,
        Excel
    }

    public interface IHostChannel
    {
        string Runtime { get; }

        void SetStatus(string text);

        void Beep();

        bool Confirm(string message, string title);

        void ShowInfo(string message, string title);

        object InvokeCom(string member, object[] args);
    }

    public interface IHostApplication
    {
        HostKind Kind { get; }

        int MajorVersion { get; }

        IHostWorkbook ActiveWorkbook { get; }

        IHostWorkbook OpenWorkbook(string path);

        IHostWorkbook GetWorkbook(string nameOrPath);

        void InvokeOnUiThread(Action action);

        void SetStatusText(string text);
    }

    public interface IHostWorkbook
    {
        string Name { get; }

        string FullName { get; }

        IHostWorksheet GetWorksheet(string name);

        IHostWorksheet ActiveWorksheet { get; }

        void Save();

        void SaveAs(string path);
    }

    public interface IHostWorksheet
    {
        string Name { get; }

        IHostRange Cell(int row, int column);

        IHostRange Range(string address);

        IHostRange UsedRange { get; }

        int UsedRows { get; }

        int UsedColumns { get; }
    }

    public interface IHostRange
    {
        string Address { get; }

        string GetText();

        double? GetNumber();

        object GetValue();

        void SetValue(object value);

        int RowCount { get; }

        int ColumnCount { get; }

        object[,] GetValues();

        void SetValues(object[,] values);
    }
}
