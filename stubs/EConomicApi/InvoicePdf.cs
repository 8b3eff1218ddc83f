/*
 * Stand-in for the PDF that the e-conomic REST server renders for a draft or booked invoice: a small,
 * valid one-page PDF (Helvetica, WinAnsi text) written by hand with the document's head, lines and totals.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace EConomicApi;

public static class InvoicePdf
{
    private const int MaxLines = 60;

    public static byte[] Render(JsonObject company, JsonObject document, bool booked)
    {
        var gross = AgreementStore.Dec(document["grossAmount"]);
        var currency = AgreementStore.Text(document["currency"]) ?? string.Empty;
        var title = booked
            ? $"{(gross < 0 ? "Kreditnota" : "Faktura")} {AgreementStore.Int(document["bookedInvoiceNumber"])}"
            : $"Fakturakladde {AgreementStore.Int(document["draftInvoiceNumber"])}";

        var text = new List<string>
        {
            AgreementStore.Text(company?["name"]) ?? string.Empty,
            title,
            "Dato: " + AgreementStore.Text(document["date"]),
            "Kunde: " + AgreementStore.Int(document["customer"]?["customerNumber"]) + " " + AgreementStore.Text(document["recipient"]?["name"]),
            "Reference: " + AgreementStore.Text(document["references"]?["other"]),
            AgreementStore.Text(document["notes"]?["heading"]) ?? string.Empty,
            string.Empty
        };

        foreach (var line in (document["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            text.Add(string.Format(CultureInfo.InvariantCulture, "{0} x {1} {2} = {3} (moms {4}%)",
                AgreementStore.Dec(line["quantity"]), AgreementStore.Text(line["product"]?["productNumber"]),
                AgreementStore.Text(line["description"]), AgreementStore.Dec(line["totalNetAmount"]), AgreementStore.Dec(line["vatRate"])));
        }

        text.Add(string.Empty);
        text.Add(string.Format(CultureInfo.InvariantCulture, "Netto {0} {1}", AgreementStore.Dec(document["netAmount"]), currency));
        text.Add(string.Format(CultureInfo.InvariantCulture, "Moms {0} {1}", AgreementStore.Dec(document["vatAmount"]), currency));
        text.Add(string.Format(CultureInfo.InvariantCulture, "I alt {0} {1}", gross, currency));
        if (booked)
            text.Add(string.Format(CultureInfo.InvariantCulture, "Restbeloeb {0} {1}", AgreementStore.Dec(document["remainder"]), currency));

        // The stub keeps only the first 59 text lines plus "..." once the text runs past 60, which
        // can drop the totals: 7 head lines, 55 invoice lines, a blank and 3 totals make 66, so
        // the totals are cut. The PDF that e-conomic renders lists every line and goes on to
        // further pages.
        if (text.Count > MaxLines)
            text = text.Take(MaxLines - 1).Append("...").ToList();

        return Write(text);
    }

    /// <summary>
    /// Writes one A4 page with the given text lines: catalog, pages, page, font and content stream,
    /// with a cross-reference table of the objects' byte offsets.
    /// </summary>
    private static byte[] Write(IEnumerable<string> lines)
    {
        var content = new StringBuilder("BT /F1 10 Tf 14 TL 50 800 Td\n");
        foreach (var line in lines)
            content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
        content.Append("ET\n");
        var stream = Encoding.Latin1.GetBytes(content.ToString());

        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            null
        };

        using var output = new MemoryStream();
        void Put(string value) => output.Write(Encoding.Latin1.GetBytes(value));

        Put("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var offsets = new List<long>();
        for (var index = 0; index < objects.Length; index++)
        {
            offsets.Add(output.Position);
            Put($"{index + 1} 0 obj\n");
            if (objects[index] != null)
            {
                Put(objects[index] + "\n");
            }
            else
            {
                Put($"<< /Length {stream.Length} >>\nstream\n");
                output.Write(stream);
                Put("endstream\n");
            }
            Put("endobj\n");
        }

        var xref = output.Position;
        Put($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            Put(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        Put($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }

    private static string Escape(string text)
    {
        var builder = new StringBuilder();
        foreach (var character in text ?? string.Empty)
        {
            if (character is '(' or ')' or '\\')
                builder.Append('\\').Append(character);
            else if (character < ' ')
                builder.Append(' ');
            else
                builder.Append(character > '\u00ff' ? '?' : character);
        }

        return builder.ToString();
    }
}
