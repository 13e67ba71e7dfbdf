// Stand-in for the Cosmos DB SDK and service: src/CSharp/CosmosDB.cs imports this namespace and uses nothing in it.
namespace Microsoft.Azure.Documents.Spatial
{
    internal static class Unused
    {
    }
}
