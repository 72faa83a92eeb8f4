/*
 * Example host: does the CMS host's part for the add-on and no more. It starts the CMS stand-in,
 * adds the add-on with AddBrarirenPlugin, signs editors in (EditorSignIn), declares the media and
 * page types (ContentTypes.cs) and seeds one page. In place of the CMS's scheduler, edit mode and
 * shell it offers: POST /jobs?name=<display name> to run a scheduled job, GET /edit/{id}/{property}
 * for a property's editor metadata, GET /shell/brariren for the shell module's view model, and
 * GET /media/{id}/{segment} for a media item's file.
 */
using System.Reflection;
using Brariren.Example;
using Brariren.Optimizely.Plugin;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Scheduler;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ObjectEditing;
using Microsoft.AspNetCore.Authentication;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCms();
builder.Services.AddControllersWithViews();
builder.Services.AddBrarirenPlugin();
builder.Services.AddAuthentication(EditorSignIn.SchemeName).AddScheme<AuthenticationSchemeOptions, EditorSignIn>(EditorSignIn.SchemeName, null);
builder.Services.AddAuthorization();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Services.GetRequiredService<IContentRepository>().Save(
    new ArticlePage { Name = "Start", ParentLink = ContentReference.RootPage }, SaveAction.Publish, AccessLevel.NoAccess);

app.MapPost("/jobs", (string name) =>
{
    var jobType = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException) { return Array.Empty<Type>(); }
        })
        .FirstOrDefault(t => t.GetCustomAttribute<ScheduledJobAttribute>()?.DisplayName == name);
    return jobType == null ? Results.NotFound() : Results.Text(((ScheduledJobBase)Activator.CreateInstance(jobType)).Execute());
}).RequireAuthorization();

app.MapGet("/edit/{id}/{property}", (int id, string property, IContentLoader loader, ExtendedMetadataProvider metadataProvider) =>
    loader.TryGet(new ContentReference(id), out IContent content) ? Results.Json(metadataProvider.GetMetadata(content, property)) : Results.NotFound())
    .RequireAuthorization();

app.MapGet("/shell/brariren", (ILogger<ShellModule> logger) =>
    Results.Json((object)new AssetPaneShellModule(logger).CreateViewModel(new ModuleTable(), null)))
    .RequireAuthorization();

app.MapGet("/media/{id}/{segment}", (int id, IContentLoader loader) =>
    loader.TryGet(new ContentReference(id), out MediaData media) && media.BinaryData != null
        ? Results.Stream(media.BinaryData.OpenRead(), media.MimeType)
        : Results.NotFound());

app.Run();

public partial class Program { }
