using System.Threading.Tasks;

public interface IOcrService
{
    Task<string?> RecognizeAsync(string imagePath, string language);
}

public sealed class TesseractOcrService : IOcrService
{
    public Task<string?> RecognizeAsync(string imagePath, string language) => throw new NotImplementedException();
}
