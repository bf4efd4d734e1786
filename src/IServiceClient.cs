/*
 * Declares the research calls: a paged context search, a raw query, configuration retrieval, and
 * lookup of an encoded image by id.
 */
namespace Telbeno.Zalsatia.Services
{
  using System.Xml.Linq;

  /// <summary>The research jobs of the services layer.</summary>
  public interface IServiceClient
  {
    XDocument GetContextBasedData(string searchText, string jurisdictionId, string appId, string page, string additionalParameters);

    XDocument RunQuery(string queryString);

    void RetrieveConfig();

    string GetStringEncodedImage(string id);
  }
}
