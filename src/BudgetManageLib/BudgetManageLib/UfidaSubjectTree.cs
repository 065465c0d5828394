/*
 * Loads subject rows from UfidaSubjectDAO.GetAll into a hierarchy, placing layer-1 rows under a
 * codeless root and other rows under the node already loaded whose code matches their ParentCode.
 * Lookups reuse the root's depth-first search.
 */
using System;
using COSystemLib.Base;

namespace BudgetManageLib
{
    public class UfidaSubjectTree
    {
        private UfidaSubjectDTO root = new UfidaSubjectDTO();
        public UfidaSubjectTree()
        {
            this.load();
        }

        public UfidaSubjectTree(int year)
        {
            this.load(year);
        }


        public UfidaSubjectDTO Root
        {
            get { return root; }
        }

        /// <summary>
        /// Rows are handled in table order, so a row that comes before its parent is skipped. The
        /// root is never cleared, so calling load again appends duplicates.
        /// </summary>
        public void load(int year = 0)
        {
            UfidaSubjectDAO subjectDD = new UfidaSubjectDAO();
            System.Data.DataTable subjectDt = subjectDD.GetAll(year);
            UfidaSubjectDTO item = null;
            if (subjectDt.Rows.Count == 0) return;
            for (int i = subjectDt.Rows.Count, j = 0; j < i; j++)
            {
                System.Data.DataRow row = subjectDt.Rows[j];
                item = this.RowToObj(row);

                if (item.Layer == 1)
                {
                    this.root.addChild(item);
                }
                else
                {
                    UfidaSubjectDTO parent = this.root.getChildById(row["ParentCode"].ToString());
                    if (parent != null)
                    {
                        parent.addChild(item);
                    }
                }
            }
        }

        public UfidaSubjectDTO findById(string code)
        {
            return this.root.getChildById(code);
        }

        /// <summary>
        /// Searches twice, first by code and then by the found node's ParentCode; it returns null
        /// if either code is absent.
        /// </summary>
        public UfidaSubjectDTO findParentById(string code)
        {
            var result = this.root.getChildById(code);
            if (result != null)
                return this.root.getChildById(result.ParentCode);
            else
                return null;
        }

        /// <summary>
        /// Copies only seven columns; other properties keep their defaults and Parent stays null.
        /// </summary>
        private UfidaSubjectDTO RowToObj(System.Data.DataRow row)
        {
            return new UfidaSubjectDTO
            {
                ID = PublicFuction.CNullToInt64(row["ID"]),
                Direction = PublicFuction.CNullToInt(row["Direction"]),
                IsLeaf = PublicFuction.CNullToInt(row["IsLeaf"]) == 1,
                Layer = PublicFuction.CNullToInt(row["Layer"]),
                ParentCode = PublicFuction.CNullToStr(row["ParentCode"]),
                SubjectCode = PublicFuction.CNullToStr(row["SubjectCode"]),
                SubjectName = PublicFuction.CNullToStr(row["SubjectName"])
            };
        }
    }
}
