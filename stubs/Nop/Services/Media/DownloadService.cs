// Stand-in for the nopCommerce host: downloads (stored files) over the Download table.
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

public partial class DownloadService : IDownloadService
{
    private readonly IRepository<Download> _downloadRepository;

    public DownloadService(IRepository<Download> downloadRepository)
    {
        _downloadRepository = downloadRepository;
    }

    public virtual Task InsertDownloadAsync(Download download)
    {
        ArgumentNullException.ThrowIfNull(download);
        // An empty DownloadGuid gets a new value in this stub, whereas nopCommerce inserts the
        // download unchanged.
        if (download.DownloadGuid == Guid.Empty)
            download.DownloadGuid = Guid.NewGuid();

        return _downloadRepository.InsertAsync(download);
    }
}
