/*
 * Data entry for a relation link node, whose Identifier is the spider identifier stored in its
 * data.
 */
using System;

namespace Echo.Create.UI
{
    public class RelationLinkDataEntry : CreateDataEntry
    {
        public static RelationLinkDataEntry FromDefault(RelationLinkDataEntry defaultEntry)
        {
            // The struct is copied by value, so giving it a new GUID leaves the default entry
            // untouched, and each entry made from it gets its own identifier.
            RelationLinkCreateData newData = defaultEntry.data;
            newData.spiderIdentifier = Guid.NewGuid().ToString();
            return new RelationLinkDataEntry
            {
                data = newData,
                title = defaultEntry.title,
                thumbnail = defaultEntry.thumbnail
            };
        }

        public RelationLinkCreateData data;
        public override string Identifier => data.spiderIdentifier;
    }
}
