// Stand-in for the nopCommerce host: the download (stored file) service, written from the plug-in's calls.
using Nop.Core.Domain.Media;

namespace Nop.Services.Media;

public partial interface IDownloadService
{
    Task InsertDownloadAsync(Download download);
}
