using System.Drawing;
using System.Threading.Tasks;

public sealed partial class TempFileStore
{
    public Task<TransferState> CaptureFullscreenAsync(AppSettings settings) => throw new NotImplementedException();
    public TransferState CaptureRegion(Rectangle region, AppSettings settings) => throw new NotImplementedException();
}
