/*
 * Lets the user pick a script document and reads its text: plain text files as they are, and
 * Word .docx files from the paragraphs of word/document.xml. A cancelled pick returns false with
 * no message; a failed read returns false with the reason.
 */
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.Win32;

namespace CyteVel.Services;

public static class DocumentImportService
{
    public static bool TryImport(out string content, out string filePath, out string message)
    {
        content = string.Empty;
        filePath = string.Empty;
        message = string.Empty;
        var dialog = new OpenFileDialog { Filter = "剧本文档|*.txt;*.md;*.docx|所有文件|*.*" };
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        filePath = dialog.FileName;
        try
        {
            content = ReadDocumentText(filePath).Trim();
            if (content.Length == 0)
            {
                message = "文档内容为空。";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"DocumentImportService read failed. file={filePath}", ex);
            message = "无法读取该文档：" + ex.Message;
            return false;
        }
    }

    public static string ReadDocumentText(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase))
        {
            return File.ReadAllText(path);
        }

        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry("word/document.xml") ?? throw new InvalidDataException("不是有效的 Word 文档。");
        using var stream = entry.Open();
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var paragraphs = XDocument.Load(stream).Descendants(w + "p")
            .Select(paragraph => string.Concat(paragraph.Descendants(w + "t").Select(text => text.Value)));
        return string.Join(Environment.NewLine, paragraphs);
    }
}
