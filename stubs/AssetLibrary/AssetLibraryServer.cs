/*
 * Stand-in for the external asset library's GraphQL service: answers POST /graphql (the assets
 * query by ids) from the asset records in assets.json, lets PUT /assets/{id} change a record (its
 * modifiedAt becomes now), and serves each asset's files under /files/{id}/, generated from the
 * record and the request: a PNG of the asked width for images and previews, a one-page PDF for
 * other files. When AssetLibrary:ApiToken is set, /graphql wants it as a Bearer token.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.SystemTextJson;
using GraphQL.Transport;
using GraphQL.Types;

namespace AssetLibrary.StandIn;

public class AssetLibraryServer
{
    private const string Common = "id: ID! externalId: String title: String description: String creator: User createdAt: String "
        + "expiresAt: String modifiedAt: String alternativeText: String tags: [Tag] customMetadata: [CustomMetadata] "
        + "copyright: Copyright licenses: [License] ";
    private const string FileFields = "author: String filename: String extension: String size: Int downloadUrl(permanent: Boolean = true): String "
        + "previewUrl: String dynamicPreviewUrl: String thumbnailUrl: String ";
    private static readonly string[] Kinds = ["Image", "File", "Document", "Audio", "Video"];

    private const string Sdl = $$"""
        type Query { assets(ids: [ID!]!): [Asset]! }
        interface Asset { {{Common}} }
        type Image implements Asset { {{Common}} {{FileFields}} width: Int height: Int focalPoint: [Float] }
        type File implements Asset { {{Common}} {{FileFields}} }
        type Document implements Asset { {{Common}} {{FileFields}} pageCount: Int }
        type Audio implements Asset { {{Common}} {{FileFields}} duration: Float }
        type Video implements Asset { {{Common}} {{FileFields}} width: Int height: Int duration: Float bitrate: Int }
        type User { name: String }
        type Tag { value: String source: String }
        interface CustomMetadata { property: CustomMetadataProperty }
        type CustomMetadataValue implements CustomMetadata { property: CustomMetadataProperty value: String }
        type CustomMetadataValues implements CustomMetadata { property: CustomMetadataProperty values: [String] }
        type CustomMetadataProperty { id: ID name: String type: CustomMetadataPropertyType }
        type CustomMetadataPropertyType { name: String }
        type Copyright { status: String notice: String }
        type License { title: String license: String }
        """;

    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var records = new ConcurrentDictionary<string, AssetRecord>(
            JsonSerializer.Deserialize<AssetRecord[]>(File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, "assets.json")), options)
                .ToDictionary(r => r.Id));
        var schema = BuildSchema(records);
        var serializer = new GraphQLSerializer();
        var apiToken = app.Configuration["AssetLibrary:ApiToken"];

        app.MapPost("/graphql", async (HttpContext context) =>
        {
            if (!string.IsNullOrEmpty(apiToken) && context.Request.Headers.Authorization.ToString() != "Bearer " + apiToken)
                return Results.Unauthorized();

            var request = await serializer.ReadAsync<GraphQLRequest>(context.Request.Body);
            var result = await new DocumentExecuter().ExecuteAsync(o =>
            {
                o.Schema = schema;
                o.Query = request.Query;
                o.OperationName = request.OperationName;
                o.Variables = request.Variables;
                o.UserContext = new Dictionary<string, object> { ["base"] = $"{context.Request.Scheme}://{context.Request.Host}" };
            });
            return Results.Text(serializer.Serialize(result), "application/json");
        });

        app.MapPut("/assets/{id}", async (string id, HttpContext context) =>
        {
            var record = await JsonSerializer.DeserializeAsync<AssetRecord>(context.Request.Body, options);
            record.Id = id;
            record.ModifiedAt = DateTime.UtcNow.ToString("o");
            records[id] = record;
            return Results.Json(record, options);
        });

        app.MapGet("/files/{id}/{**path}", (string id, string path, int? width, long? expires) =>
        {
            if (!records.TryGetValue(id, out var record) || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return Results.NotFound();

            if (record.Type == "Image" || path.StartsWith("preview/"))
            {
                var w = Math.Clamp(width ?? record.Width ?? 400, 1, 4000);
                var h = Math.Max(1, w * (record.Height ?? 300) / (record.Width ?? 400));
                return Results.File(Png(w, h, record.Id + record.ModifiedAt), "image/png");
            }
            return Results.File(Pdf(record.Title), "application/pdf");
        });

        await app.RunAsync();
    }

    private static Schema BuildSchema(ConcurrentDictionary<string, AssetRecord> records) => Schema.For(Sdl, b =>
    {
        b.Types.For("Query").FieldFor("assets").Resolver = new FuncFieldResolver<object>(ctx =>
            ctx.GetArgument<List<string>>("ids").Select(id => records.GetValueOrDefault(id)).ToList());
        b.Types.For("CustomMetadataValue").IsTypeOfFunc = o => ((MetadataRecord)o).Values == null;
        b.Types.For("CustomMetadataValues").IsTypeOfFunc = o => ((MetadataRecord)o).Values != null;

        foreach (var kind in Kinds)
        {
            var type = b.Types.For(kind);
            type.IsTypeOfFunc = o => ((AssetRecord)o).Type == kind;
            type.FieldFor("downloadUrl").Resolver = new FuncFieldResolver<object>(ctx =>
                FileUrl(ctx, ctx.Source, "") + (ctx.GetArgument("permanent", true) ? "" : $"?expires={DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}"));
            type.FieldFor("previewUrl").Resolver = new FuncFieldResolver<object>(ctx => FileUrl(ctx, ctx.Source, "preview/"));
            type.FieldFor("dynamicPreviewUrl").Resolver = new FuncFieldResolver<object>(ctx => FileUrl(ctx, ctx.Source, "preview/") + "?width={width}");
            type.FieldFor("thumbnailUrl").Resolver = new FuncFieldResolver<object>(ctx => FileUrl(ctx, ctx.Source, "preview/") + "?width=200");
        }
    });

    private static string FileUrl(IResolveFieldContext context, object source, string kind)
    {
        var record = (AssetRecord)source;
        return $"{context.UserContext["base"]}/files/{Uri.EscapeDataString(record.Id)}/{kind}{Uri.EscapeDataString(record.Filename)}";
    }

    /// <summary>A solid-colour RGB PNG, its colour taken from the seed.</summary>
    private static byte[] Png(int width, int height, string seed)
    {
        var colour = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        var raw = new byte[(width * 3 + 1) * height];
        for (var i = 0; i < raw.Length; i++)
        {
            var column = i % (width * 3 + 1);
            raw[i] = column == 0 ? (byte)0 : colour[(column - 1) % 3];
        }

        using var idat = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionLevel.Optimal, true))
            zlib.Write(raw);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", idat.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        stream.Write(typeAndData);
        var crc = 0xFFFFFFFFu;
        foreach (var b in typeAndData)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        stream.Write(number);
    }

    /// <summary>A one-page PDF showing the title.</summary>
    private static byte[] Pdf(string title)
    {
        var text = $"BT /F1 24 Tf 72 720 Td ({title?.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")}) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}

public class AssetRecord
{
    public string Id { get; set; }
    public string ExternalId { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string AlternativeText { get; set; }
    public Person Creator { get; set; }
    public string CreatedAt { get; set; }
    public string ExpiresAt { get; set; }
    public string ModifiedAt { get; set; }
    public List<TagRecord> Tags { get; set; }
    public List<MetadataRecord> CustomMetadata { get; set; }
    public CopyrightRecord Copyright { get; set; }
    public List<LicenseRecord> Licenses { get; set; }
    public string Author { get; set; }
    public string Filename { get; set; }
    public string Extension { get; set; }
    public int Size { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public double[] FocalPoint { get; set; }
    public int? PageCount { get; set; }
    public double? Duration { get; set; }
    public int? Bitrate { get; set; }
}

public class Person { public string Name { get; set; } }

public class TagRecord { public string Value { get; set; } public string Source { get; set; } }

public class CopyrightRecord { public string Status { get; set; } public string Notice { get; set; } }

public class LicenseRecord { public string Title { get; set; } public string License { get; set; } }

public class MetadataRecord
{
    public MetadataProperty Property { get; set; }
    public string Value { get; set; }
    public List<string> Values { get; set; }
}

public class MetadataProperty
{
    public string Id { get; set; }
    public string Name { get; set; }
    public Person Type { get; set; }
}
