/*
 * Lets an action return IRemoteStreamContent and have its stream written raw as an attachment. The
 * host inserts this formatter first, so the JSON formatter does not claim the type.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using Volo.Abp.Content;

namespace Melteria.UserManagement.Host;

/// <summary>Writes an IRemoteStreamContent result as a file download.</summary>
public class RemoteStreamContentOutputFormatter : OutputFormatter
{
    public RemoteStreamContentOutputFormatter() => SupportedMediaTypes.Add("application/octet-stream");

    protected override bool CanWriteType(Type? type) => typeof(IRemoteStreamContent).IsAssignableFrom(type);

    public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context)
    {
        var content = (IRemoteStreamContent)context.Object!;
        var response = context.HttpContext.Response;
        response.ContentType = content.ContentType;
        // FileNameStar sends the name in the encoded filename* form, so names outside ASCII
        // survive.
        response.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileNameStar = content.FileName }.ToString();
        await using var stream = content.GetStream();
        await stream.CopyToAsync(response.Body);
    }
}
