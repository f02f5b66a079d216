/*
 * Holds an iblock id and a list of integer ids that can be copied into another instance or into a
 * new clone. The list is created on first read of IdList, so callers never get a null list, even
 * from an instance built by the parameterless constructor.
 */
namespace Nordenex.IBlock
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class BXIBlockComparisonBlockSettings
    {
        private int iblockId;
        private List<int> idList;

        public BXIBlockComparisonBlockSettings()
        {
        }

        public BXIBlockComparisonBlockSettings(int iblockId)
        {
            this.iblockId = iblockId;
        }

        public void CopyTo(BXIBlockComparisonBlockSettings inst)
        {
            if (inst == null)
            {
                throw new ArgumentNullException("inst");
            }
            inst.IBlockId = this.IBlockId;
            // The target is cleared first, so it ends up an exact copy rather than a merge: a
            // target holding 1 and 2, copied from a source holding 3, ends with only 3.
            if (inst.IdList.Count > 0)
            {
                inst.IdList.Clear();
            }
            foreach (int num in this.IdList)
            {
                inst.IdList.Add(num);
            }
        }

        public BXIBlockComparisonBlockSettings Clone()
        {
            BXIBlockComparisonBlockSettings inst = new BXIBlockComparisonBlockSettings();
            this.CopyTo(inst);
            return inst;
        }

        public int IBlockId
        {
            get
            {
                return this.iblockId;
            }
            set
            {
                this.iblockId = value;
            }
        }

        public IList<int> IdList
        {
            get
            {
                List<int> list;
                // The null-coalescing assignment creates and stores the list only when the field
                // is still null; later reads return the same instance.
                return (list = this.idList) ?? (this.idList = new List<int>());
            }
        }
    }
}
