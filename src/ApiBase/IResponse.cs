/*
 * Declares a result contract made of a success flag and an error message.
 */
namespace Galnenor.ApiBase
{
    public interface IResponse    
    {
        bool IsSuccessful { get; }
        string ErrorMessage { get; }
    }
}
