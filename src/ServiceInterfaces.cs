namespace Lorvator.Services
{
    /// <summary>
    /// The web services contract that LorvatorWebService implements; it declares no operations.
    /// </summary>
    public interface ILorvatorWebServices
    {
    }

    public interface IParticipantsManager
    {
    }

    public interface IResultsManager
    {
    }

    public interface ISettingsManager
    {
    }
}
