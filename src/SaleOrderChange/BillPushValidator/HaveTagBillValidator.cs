/*
 * Finds which source entry rows are already referenced by other bills. The caller constructs it
 * with a context, the source form id and the entry ids to test. It then registers each target
 * bill's header, entry and link tables with AddTargetBill, and optionally sets
 * DelegateSpareObject. Validatate runs one SQL query per target bill, in registration order. Every
 * referenced source entry found is reported through that target's callback, which receives the
 * entry id, the target's bill name and the spare object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm;
using System.Data;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn.SaleOrderChange.BillPushValidator
{
    /// <summary>
    /// 判断选择的分录行是否已经被其它单据引用
    /// </summary>
    internal class HaveTagBillValidator
    {
        /// <summary>
        /// 新增一个检查的单据
        /// </summary>
        /// <param name="targetBill"></param>
        public void AddTargetBill(TarGetBill targetBill)
        {
            // Targets are kept in insertion order, and a target added twice is queried twice.
            this.targetBillList.Add(targetBill);
        }

        private string sourceTargetObject = "";

        /// <summary>
        /// 委托
        /// </summary>
        private object delegateSpareObject;

        /// <summary>
        /// Handed unchanged as the third argument to every callback call.
        /// </summary>
        public object DelegateSpareObject
        {
            get { return delegateSpareObject; }
            set { delegateSpareObject = value; }
        }

        /// <summary>
        /// 添加要验证的单据
        /// </summary>
        private List<TarGetBill> targetBillList = new List<TarGetBill>();
        private List<long> entryIdList = new List<long>();
        private Context ctx;

        /// <summary>
        /// _sourceTargetObject is the form id matched against t_bf_TableDefine.FFormId, so only
        /// links whose source table belongs to that form count.
        /// </summary>
        public HaveTagBillValidator(Context _ctx, string _sourceTargetObject,List<long> _entryIdList)
        {
            this.ctx = _ctx;
            this.sourceTargetObject = _sourceTargetObject;
            this.entryIdList = _entryIdList;
        }
        public void Validatate()
        {
            // An empty id list skips every query, so no callback fires.
            if (entryIdList.Count <= 0)
            {
                return;
            }
            foreach (TarGetBill item in targetBillList)
            {
                //执行验证
                this.DoValidateAction(item, entryIdList);
            }
        }


        /// <summary>
        /// 查每个验证目标单，查看是否已经被选择
        /// </summary>
        /// <param name="target">要验证的目标单</param>
        /// <param name="entryList">要验证的分录行的内部ID列表</param>
        private void DoValidateAction(TarGetBill target, List<long> entryList)
        {
            // Chain: target header → entries → link rows; the link's source table maps to a form,
            // and the link's source id must be one of the given entry ids; header rows with
            // document status 'Z' are excluded.
            string sql = @"
                select e.fid from {0} a
	                inner join {1} b on a.fid=b.fid
	                inner join {2} c on b.fentryid=c.fentryid
                    inner join t_bf_TableDefine d on c.fstablename=d.ftableNumber
                    inner join TABLE(fn_StrSplit(@FEntryID,',',1)) e on c.fsid=e.fid
	                where 1=1  
	                and a.fdocumentstatus<>'Z'
	                and d.FFormId='{3}'
                ";
            // Table names and the form id are placed into the text by position ({0} header, {1}
            // entry, {2} link, {3} form id), while the id list goes in as a parameter.
            sql = string.Format(sql, target.BillTable, target.EntryTable, target.LkTable, sourceTargetObject);
            SqlParam param = new SqlParam("@FEntryID", KDDbType.udt_inttable, entryIdList.ToArray());
            using (IDataReader rdr = DBUtils.ExecuteReader(ctx, sql, param))
            {
                while (rdr.Read())
                {
                    // The column read is the source entry id from the split list, not the target's
                    // id; one row comes back per matching link, so the same id can reach the
                    // callback several times.
                    long entryID = Convert.ToInt64(rdr["fid"]);
                    // A target without a callback is still queried, but its results are ignored.
                    if (target.AfterValidatedHavePushed != null)
                    {
                        target.AfterValidatedHavePushed(entryID, target.BillName, delegateSpareObject);
                    }
                }
            }

        }
    }
    /// <summary>
    /// Describes one bill type to search: a display name, its header, entry and link table names,
    /// and the callback run for each referenced source entry.
    /// </summary>
    internal class TarGetBill
    {
        public string BillName
        {
            get { return billName; }
            set { billName = value; }
        }
        private string billName;

        public string BillTable
        {
            get { return billTable; }
        }

        public string EntryTable
        {
            get { return entryTable; }
        }

        public string LkTable
        {
            get { return lkTable; }
        }


        private string billTable;
        private string entryTable;
        private string lkTable;

        /// <summary>
        /// The three table names can only be set here, while BillName stays writable.
        /// </summary>
        public TarGetBill(string _billName, string _billTable, string _entryTable, string _lkTable)
        {
            this.billName = _billName;
            this.billTable = _billTable;
            this.entryTable = _entryTable;
            this.lkTable = _lkTable;
        }

        /// <summary>
        /// 当单据源单验证完下推引用状态后使用
        /// </summary>
        ///<param name="entryId">引用的分录ID</param>
        /// <param name="billName">单据名称</param>
        /// <param name="spareObject">备用参数</param>
        public delegate void AfterValidatedHavePushedDelegate(long entryId, string billName, object spareObject);

        /// <summary>
        /// 验证通过并已经被下推应用后，执行此委托
        /// </summary>
        public TarGetBill.AfterValidatedHavePushedDelegate AfterValidatedHavePushed;
    }
}
