/*
 * Holds one subject record as a node in an in-memory hierarchy, with a parent reference and a
 * private list of children beside the row's fields. Children are attached through addChild and
 * found with a depth-first search by code. AncestorCode and AncestorName build a "->"-joined path
 * by walking the Parent chain upward, then cache it. Parent must be set before either path is
 * first read, because addChild does not set it.
 */
using System;


namespace BudgetManageLib
{
    public class UfidaSubjectDTO
    {
        private string subjectCode;
        private long _id;
        public long ID
        {
            get { return _id; }
            set { _id = value; }
        }

        private string subjectName;
        private int direction;
        private int layer;
        private string parentCode;
        private bool isLeaf;

        private int costTypes;

        private int userID;

        private string _ancestorCode;
        private string _ancestorName;
        /// <summary>
        /// Used only by the ancestor path builders; it stays null unless a caller assigns it, and
        /// null marks the top of the path.
        /// </summary>
        private UfidaSubjectDTO parent;
        private string chargeItemIDList;
        private string chargeInYear;
        private int isDiscountSubject;
        private int isPreChargeSubject;
        private string indexType;
        private int isHide;
        private decimal _reportSlidingPercent;
        private int isSonCanCall;
        private int isParentCanCall;
        private int isExpenses;
        private int isPurchaseSubject;
        private int isPaymentSubject;
        private int chargeType;
        private int isUnlimitedBudget;
        public string SubjectCode
        {
            get { return subjectCode; }
            set { subjectCode = value; }
        }

        public string SubjectName
        {
            get { return subjectName; }
            set { subjectName = value; }
        }

        public int Direction
        {
            get { return direction; }
            set { direction = value; }
        }
        public int Layer
        {
            get { return layer; }
            set { layer = value; }
        }

        public string ParentCode
        {
            get { return parentCode; }
            set { parentCode = value; }
        }

        public bool IsLeaf
        {
            get { return isLeaf; }
            set { isLeaf = value; }
        }

        public int CostTypes
        {
            get { return costTypes; }
            set { costTypes = value; }
        }

        public int UserID
        {
            get { return userID; }
            set { userID = value; }
        }



        /// <summary>
        /// The first read builds and stores the path, and later reads return that string even if
        /// Parent or SubjectCode change; assigning null forces a rebuild on the next read.
        /// </summary>
        public string AncestorCode
        {
            get
            {
                if (_ancestorCode == null)
                {
                    _ancestorCode = this.GetAncestorCode();
                }  
                return _ancestorCode;
            }
            set { _ancestorCode = value; }
        }

        public string AncestorName
        {
            get
            {
                // Cached like AncestorCode but built from trimmed names: a parent named "Assets"
                // with no parent and a child named " Cash " give "Assets->Cash".
                if (_ancestorName == null)
                {
                    _ancestorName = this.GetAncestorName(); 
                }
                
                return _ancestorName;
            }
            set { _ancestorName = value; }
        }

        /// <summary>
        /// Each read copies the private list into a new array, so callers cannot change this node's
        /// children through it, and every indexed access pays for a full copy.
        /// </summary>
        public UfidaSubjectDTO[] Childs
        {
            get
            {
                UfidaSubjectDTO[] all = new UfidaSubjectDTO[childs.Count];
                childs.CopyTo(all);
                return all;
            }
        }
        public UfidaSubjectDTO Parent
        {
            get {
                return parent;
            }
            set { parent = value; }
        }
        private System.Collections.ArrayList childs = new System.Collections.ArrayList();

        /// <summary>
        /// Appends with no duplicate check and leaves item.Parent untouched, so a node attached
        /// only here has ancestor paths holding just its own code or name.
        /// </summary>
        public void addChild(UfidaSubjectDTO item)
        {
            childs.Add(item);
        }


        /// <summary>
        /// Checks each child in insertion order and descends into any non-matching child not marked
        /// IsLeaf before trying the next sibling. It returns the first match, or null if nothing
        /// matches. This node itself is never compared, and the children of a node marked IsLeaf
        /// are never visited.
        /// </summary>
        public UfidaSubjectDTO getChildById(String subjectCode)
        {
            UfidaSubjectDTO child = null;
            
            for (int i = 0; i < childs.Count; i++)
            {
                // The ordinal, case-sensitive Equals throws NullReferenceException for a child
                // whose SubjectCode is null.
                if (Childs[i].SubjectCode.Equals(subjectCode))
                    child = Childs[i];
                else if (!Childs[i].IsLeaf)
                {
                    child = Childs[i].getChildById(subjectCode);
                }

                // Breaks on the first hit, whether direct or from recursion, so a match deep under
                // an earlier sibling wins over a direct match on a later sibling.
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }



        /// <summary>
        /// Recurses through Parent.AncestorCode, which caches at each level: a parent "1001" with
        /// no parent and a child "100101" give "1001-&gt;100101".
        /// </summary>
        private String GetAncestorCode()
        {
            if (this.Parent != null)
            {
                return this.Parent.AncestorCode + "->" + this.SubjectCode;
            }
            else {
                return this.SubjectCode;
            }
        }

        private String GetAncestorName()
        {
            if (this.Parent != null)
            {
                return this.Parent.AncestorName + "->" + this.SubjectName.Trim();
            }
            else
            {
                return this.SubjectName.Trim();
            }
        }

        public string ChargeItemIDList
        {
            get { return chargeItemIDList; }
            set { chargeItemIDList = value; }
        }

        public string ChargeInYear
        {
            get { return chargeInYear; }
            set { chargeInYear = value; }
        }

        public int IsDiscountSubject
        {
            get { return isDiscountSubject; }
            set { isDiscountSubject = value; }
        }

        public int IsPreChargeSubject
        {
            get { return isPreChargeSubject; }
            set { isPreChargeSubject = value; }
        }

        public string IndexType
        {
            get { return indexType; }
            set { indexType = value; }
        }

        public int IsHide
        {
            get { return isHide; }
            set { isHide = value; }
        }

        public decimal ReportSlidingPercent
        {
            get { return _reportSlidingPercent; }
            set { _reportSlidingPercent = value; }
        }

        public int IsSonCanCall
        {
            get { return isSonCanCall; }
            set { isSonCanCall = value; }
        }

        public int IsParentCanCall
        {
            get { return isParentCanCall; }
            set { isParentCanCall = value; }
        }

        public int IsExpenses
        {
            get { return isExpenses; }
            set { isExpenses = value; }
        }

        public int IsPurchaseSubject
        {
            get { return isPurchaseSubject; }
            set { isPurchaseSubject = value; }
        }

        public int IsPaymentSubject
        {
            get { return isPaymentSubject; }
            set { isPaymentSubject = value; }
        }

        public int ChargeType
        {
            get { return chargeType; }
            set { chargeType = value; }
        }

        public int IsUnlimitedBudget
        {
            get { return isUnlimitedBudget; }
            set { isUnlimitedBudget = value; }
        }
    }
}
