/*
 * Links iblock data to cache tags of the form "iblock:<id>". When a query is cached,
 * PrepareForTagCaching finds the iblock ids in the query filter and adds one tag per id to the
 * caching scope. ParseIds turns a filter value into those ids. When an entity is changed,
 * CreateTagsForOperation maps a block, section or element to its iblock id and lets
 * CreateTagsForOperationByIBlockId pick the tags. Create operations also produce "iblock:new", and
 * other non-read, non-delete operations produce "iblock:all".
 */
namespace Nordenex.IBlock
{
    using Nordenex.DataLayer;
    using static Nordenex.DataLayer.BXEntity;
    using Nordenex.Services;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal static class BXTagCachingHelper
    {
        public static void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
        {
            if ((scope != null) && (filter != null))
            {
                // Only top-level items that are BXFilterItem are checked. Other filter items are
                // skipped.
                foreach (IBXFilterItem item in filter.GetFilterItems())
                {
                    BXFilterItem filterItem = item as BXFilterItem;
                    if ((filterItem != null) && (filterItem.filterField != null))
                    {
                        int[] ids = null;
                        // Ids are taken from the ID column of b_IBlock, or from the IBlockId
                        // column of b_IBlockSection or b_IBlockElement. Filters on any other
                        // column add no tags.
                        if ((string.Equals(filterItem.filterField.Table, "b_IBlock", StringComparison.Ordinal) && string.Equals(filterItem.filterField.Key, "ID", StringComparison.Ordinal)) || ((string.Equals(filterItem.filterField.Table, "b_IBlockSection", StringComparison.Ordinal) || string.Equals(filterItem.filterField.Table, "b_IBlockElement", StringComparison.Ordinal)) && string.Equals(filterItem.filterField.Key, "IBlockId", StringComparison.Ordinal)))
                        {
                            ids = ParseIds(filterItem.filterValue);
                        }
                        if (ids != null)
                        {
                            foreach (int iblockId in ids)
                            {
                                PrepareForTagCachingByIBlockId(scope, iblockId);
                            }
                        }
                    }
                }
            }
        }

        public static void PrepareForTagCachingByIBlockId(BXTagCachingScope scope, int iblockId)
        {
            // Ids of zero or less add no tag. For example, id 5 adds "iblock:5".
            if ((scope != null) && (iblockId > 0))
            {
                scope.AddTag("iblock:" + iblockId.ToString());
            }
        }

        private static int[] ParseIds(object source)
        {
            if (source == null)
            {
                return new int[0];
            }
            // The string case comes before the IEnumerable case because a string is itself
            // enumerable and would otherwise be read one character at a time.
            string str = source as string;
            if (str != null)
            {
                int result = 0;
                // "12" gives [12]. An empty string or "abc" gives an empty array.
                if ((str.Length > 0) && int.TryParse(str, out result))
                {
                    return new int[] { result };
                }
                return new int[0];
            }
            IEnumerable enumerable = source as IEnumerable;
            if (enumerable != null)
            {
                List<int> list = new List<int>();
                try
                {
                    // Conversion stops at the first value that throws InvalidCastException, and
                    // the ids converted before it are kept. For example, 3, then a value that
                    // cannot be cast, then 5 gives [3].
                    foreach (object value in enumerable)
                    {
                        list.Add(Convert.ToInt32(value));
                    }
                }
                catch (InvalidCastException)
                {
                }
                return list.ToArray();
            }
            try
            {
                return new int[] { Convert.ToInt32(source) };
            }
            catch (InvalidCastException)
            {
                return new int[0];
            }
        }

        public static IEnumerable<string> CreateTagsForOperation(BaseOperation operation, BXEntity entity)
        {
            if (entity != null)
            {
                BXIBlock block = entity as BXIBlock;
                if (block != null)
                {
                    return CreateTagsForOperationByIBlockId(operation, block.Id);
                }
                // For sections and elements, any modifying operation is collapsed to Modify, so
                // creating an element gives "iblock:all" and its block tag but not "iblock:new". A
                // block keeps its own operation.
                if (BXEntity.IsModifierOperation(operation))
                {
                    operation = BaseOperation.Modify;
                }
                BXIBlockSection section = entity as BXIBlockSection;
                if (section != null)
                {
                    return CreateTagsForOperationByIBlockId(operation, section.IBlockId);
                }
                BXIBlockElement element = entity as BXIBlockElement;
                if (element != null)
                {
                    return CreateTagsForOperationByIBlockId(operation, element.IBlockId);
                }
            }
            // Returns null for a null entity or for any type other than block, section or element.
            return null;
        }

        /// <summary>
        /// For block 7: Create gives "iblock:new", "iblock:all", "iblock:7". Read or Delete gives
        /// only "iblock:7". Any other operation gives "iblock:all", "iblock:7". Ids of zero or less
        /// give null.
        /// </summary>
        public static IEnumerable<string> CreateTagsForOperationByIBlockId(BaseOperation operation, int iblockId)
        {
            if (iblockId <= 0)
            {
                return null;
            }
            string item = "iblock:" + iblockId.ToString();
            if ((operation != BaseOperation.Read) && (operation != BaseOperation.Delete))
            {
                if (operation == BaseOperation.Create)
                {
                    return new string[] { "iblock:new", "iblock:all", item };
                }
                return new string[] { "iblock:all", item };
            }
            return new string[] { item };
        }
    }
}
