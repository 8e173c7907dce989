/*
 * Pairs generated spreadsheet bytes with a download file name and the xlsx content type.
 */
namespace Pelnoro.Application;

public sealed record ExcelExportFile(byte[] Content, string FileName)
{
    public const string ContentType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
}
