/*
 * Wraps an entity identifier string set once at construction.
 */
namespace Sustainsys.Saml2.Metadata;

public class EntityId
{
    public EntityId(string id)
    {
        Id = id;
    }

    public string Id { get; }
}
