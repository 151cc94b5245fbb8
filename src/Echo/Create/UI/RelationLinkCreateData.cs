/*
 * Holds a relation link's title, spider identifier and group id, with a Default value that has a
 * null title and the constant identifier.
 */
namespace Echo.Create.UI
{
    public struct RelationLinkCreateData
    {
        public const string DEFAULT_TITLE = "Relation Link";
        public const string DEFAULT_IDENTIFIER = "1f0cdd48fe104c74b75e3f227e205c87";

        public static RelationLinkCreateData Default => new()
        {
            title = null,
            groupId = -2,
            spiderIdentifier = DEFAULT_IDENTIFIER
        };

        public string title;
        public string spiderIdentifier;
        public int groupId;
    }
}
