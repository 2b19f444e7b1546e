/*
 * Applies batch sales price adjustment bills to sales price lists. SetEffective either takes the
 * bills it is given or loads the ones that are due, then handles one bill at a time. For each bill
 * it loads the price lists its rows name and edits their entries in memory through
 * UpdateSalPriceList. That method picks, per row, between changing matching entries in place and
 * adding or splitting dated entries. The lists are then saved through the save service, and the
 * bill is stamped effective by a direct SQL update before the next bill is read.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Sal.ServicePlugIn.PAT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Kingdee.K3.SCM.App.Sal.ServicePlugIn
{
	/// <summary>
	/// Has no fields; every service is fetched inside the method that uses it, and all data moves
	/// through parameters and return values.
	/// </summary>
	public class PlanBatchAuditMethod
	{
		/// <summary>
		/// Returns false when the list passed in or loaded is null or empty, and true once every
		/// bill has had its price lists saved and been stamped. A caller that passes bills must
		/// pass them with their SAL_BATCHADJUSTENTRY rows, since those rows are read directly.
		/// </summary>
		public bool SetEffective(Context context, DynamicObject[] dataEntities = null)
		{
			if (dataEntities == null)
			{
				// A null id list makes LoadPriceListArray run its due-date and status query
				// instead of a key lookup.
				dataEntities = this.LoadPriceListArray(context, null, "SAL_BATCHADJUSTPRICE");
			}
			if (dataEntities != null && dataEntities.Any<DynamicObject>())
			{
				DynamicObject[] dataEntities2 = dataEntities;
				for (int i = 0; i < dataEntities2.Length; i++)
				{
					DynamicObject doSalAdjustPrice = dataEntities2[i];
					DynamicObjectCollection dynamicObjectCollection = doSalAdjustPrice["SAL_BATCHADJUSTENTRY"] as DynamicObjectCollection;
					DynamicObject dynamicObject = null;
					// Collects distinct price list ids, for example rows naming lists 10, 10 and
					// 12 give [10, 12]. Each list is then loaded once, and every row that names it
					// edits the same in-memory object.
					List<object> list = new List<object>();
					foreach (DynamicObject dynamicObject2 in dynamicObjectCollection)
					{
						dynamicObject = (dynamicObject2["PriceListId"] as DynamicObject);
						object item = dynamicObject["Id"];
						if (!list.Contains(item))
						{
							list.Add(item);
						}
					}
					// Loads the price lists by primary key with the BD_SAL_PriceList object type.
					DynamicObject[] doPriceListArray = this.LoadPriceListArray(context, list, "BD_SAL_PriceList");
					// Changes land only on the objects in doPriceListArray; nothing is written
					// until the save below.
					this.UpdateSalPriceList(dynamicObjectCollection, doPriceListArray);
					// SaveSalPriceList throws KDException when validation fails, so a failed save
					// normally leaves this method as an exception rather than through this branch.
					bool flag = this.SaveSalPriceList(context, doPriceListArray, doSalAdjustPrice);
					if (!flag)
					{
						bool result = false;
						return result;
					}
					// Stamped only after this bill's price lists have saved, so a bill whose save
					// throws keeps its old effective status.
					this.UpdateBillActiveData(context, Convert.ToInt64(doSalAdjustPrice["ID"]));
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Marks one bill as effective, with the current system time and the context user, and
		/// returns true when at least one row was updated.
		/// </summary>
		public bool UpdateBillActiveData(Context ctx, long fid)
		{
			ITimeService service = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>();
			// The time is inserted as DateTime's default string form under the current culture,
			// and TO_DATE parses that text with the pattern given here.
			string sql = string.Format("UPDATE {0} SET FEffectiveStatus='S',FEFFECTIVEDATE=TO_DATE('{1}','YYYY-MM-DD HH24:MI:SS'),FEFFECTIVEUSERID={2} WHERE FID = {3}", new object[]
			{
				"T_SAL_BATCHADJUST",
				service.GetSystemDateTime(ctx),
				ctx.UserId,
				fid
			});
			return DBUtils.Execute(ctx, sql) > 0;
		}

		/// <summary>
		/// Loads full objects of the form named by documentName, either through a filter (when
		/// lstPriceList is null) or by the ids in lstPriceList.
		/// </summary>
		private DynamicObject[] LoadPriceListArray(Context ctx, List<object> lstPriceList = null, string documentName = "BD_SAL_PriceList")
		{
			IMetaDataService service = ServiceFactory.GetMetaDataService(ctx);
			FormMetadata formMetadata = (FormMetadata)service.Load(ctx, documentName, true);
			BusinessInfo businessInfo = formMetadata.BusinessInfo;
			DynamicObjectType dynamicObjectType = businessInfo.GetDynamicObjectType();
			IViewService service2 = Kingdee.K3.SCM.App.ServiceHelper.GetService<IViewService>();
			// The filter branch always queries the SAL_BATCHADJUSTPRICE form, so documentName must
			// name that form here for the object type to fit the rows returned.
			if (lstPriceList == null)
			{
				ITimeService service3 = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>();
				DateTime systemDateTime = service3.GetSystemDateTime(ctx);
				QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
				queryBuilderParemeter.FormId = "SAL_BATCHADJUSTPRICE";
				// Selects bills whose planned effective date has arrived, whose document status is
				// 'C' and whose effective status is 'K'. UpdateBillActiveData sets that status to
				// 'S', which drops the bill from later runs.
				queryBuilderParemeter.FilterClauseWihtKey = string.Format(" FPLANEFFECTIVEDATE <=TO_DATE('{0}','YYYY-MM-DD HH24:MI:SS') AND FDOCUMENTSTATUS='C' and FEffectiveStatus='K'", systemDateTime);
				return service2.Load(ctx, dynamicObjectType, queryBuilderParemeter);
			}
			return service2.Load(ctx, lstPriceList.ToArray(), dynamicObjectType);
		}

		/// <summary>
		/// Walks the adjustment rows in order and sends each to the in-place update or the insert
		/// path, based on its AdjustType. AdjustType is compared case-insensitively, and any value
		/// other than A or B leaves the row unapplied.
		/// </summary>
		private void UpdateSalPriceList(DynamicObjectCollection docSalAdjustPriceMaterials, DynamicObject[] doPriceListArray)
		{
			// Maps price list id to loaded object; if an id is loaded twice, the first object is
			// kept.
			Dictionary<long, DynamicObject> dictionary = new Dictionary<long, DynamicObject>();
			long key = 0L;
			DynamicObject[] array = doPriceListArray;
			for (int i = 0; i < array.Length; i++)
			{
				DynamicObject dynamicObject = array[i];
				key = Convert.ToInt64(dynamicObject["Id"]);
				if (!dictionary.Keys.Contains(key))
				{
					dictionary.Add(key, dynamicObject);
				}
			}
			DynamicObject dynamicObject2 = null;
			DynamicObjectCollection dynamicObjectCollection = null;
			DynamicObjectCollection docPriceListMaterials = null;
			string text = "";
			int num = 0;
			while (num < docSalAdjustPriceMaterials.Count)
			{
				// docPriceListMaterials is reassigned only when the row's list id is found, so a
				// row whose list is missing works on the entries used by the row before it, or on
				// null for the first row.
				key = Convert.ToInt64(docSalAdjustPriceMaterials[num]["PriceListId_Id"]);
				dynamicObject2 = docSalAdjustPriceMaterials[num];
				if (dictionary.ContainsKey(key) && dictionary[key] != null)
				{
					docPriceListMaterials = (dictionary[key]["SAL_PRICELISTENTRY"] as DynamicObjectCollection);
				}
				text = Convert.ToString(dynamicObject2["AdjustType"]);
				if (StringUtils.EqualsIgnoreCase(text, "B"))
				{
					// The "A" argument is overwritten inside the callee, which reads PriceObject
					// from the row itself.
					this.UpdatePriceListByMaterialsOrType(dynamicObject2, docPriceListMaterials, "A", num);
				}
				else if (StringUtils.EqualsIgnoreCase(text, "A"))
				{
					// isAffectPrice becomes true as soon as any non-null auxiliary property of the
					// row's material has IsAffectPrice set. After that it stays true, whatever the
					// later properties hold.
					bool isAffectPrice = false;
					if (dynamicObject2["MaterialId"] != null)
					{
						dynamicObjectCollection = ((dynamicObject2["MaterialId"] as DynamicObject)["MaterialAuxPty"] as DynamicObjectCollection);
						if (dynamicObjectCollection.Count > 0 && dynamicObjectCollection != null)
						{
							using (IEnumerator<DynamicObject> enumerator = dynamicObjectCollection.GetEnumerator())
							{
								while (enumerator.MoveNext())
								{
									DynamicObject dynamicObject3 = enumerator.Current;
									if (dynamicObject3 != null && !isAffectPrice)
									{
										isAffectPrice = Convert.ToBoolean(dynamicObject3["IsAffectPrice"]);
									}
								}
							}
						}
					}
					// Adds a new entry or ends the current one, based on how the row's dates fall
					// against the latest matching entry.
					this.InsertPriceListByMaterialsOrType(dynamicObject2, docPriceListMaterials, isAffectPrice);
				}
				num++;
			}
		}

		/// <summary>
		/// Saves all the given price lists in one call to the save service. It returns true on
		/// success; on failure it writes one log record per validation error and throws a single
		/// KDException that lists every message, one per line.
		/// </summary>
		private bool SaveSalPriceList(Context context, DynamicObject[] doPriceListArray, DynamicObject doSalAdjustPrice)
		{
			bool result = true;
			ISaveService service = ServiceHelper.GetService<ISaveService>();
			IMetaDataService service2 = ServiceHelper.GetService<IMetaDataService>();
			ILogService service3 = ServiceHelper.GetService<ILogService>();
			FormMetadata formMetadata = (FormMetadata)service2.Load(context, "BD_SAL_PriceList", true);
			BusinessInfo businessInfo = formMetadata.BusinessInfo;
			// Passing the price list BusinessInfo makes the save run that form's validation on the
			// edited and inserted entries.
			IOperationResult operationResult = service.Save(context, businessInfo, doPriceListArray, null, "");
			if (!operationResult.IsSuccess)
			{
				result = false;
				StringBuilder stringBuilder = new StringBuilder();
				foreach (ValidationErrorInfo current in operationResult.ValidationErrors)
				{
					stringBuilder.Append(current.Message);
					stringBuilder.Append("\r\n");
					LogObject logObject = new LogObject
					{
						Description = current.Message,
						Environment = OperatingEnvironment.BizOperate,
						OperateName = ResManager.LoadKDString("销售调价表更新销售价目表失败！", "005129030000997", SubSystemType.SCM, new object[0]),
						ObjectTypeId = "BD_SAL_PriceList"
					};
					service3.WriteLog(context, logObject);
				}
				// The exception carries the joined messages, so callers see every validation
				// failure, not just the first one.
				throw new KDException("", ResManager.LoadKDString("销售调价表更新销售价目表失败！原因如下：", "005129030001000", SubSystemType.SCM, new object[0]) + "\r\n" + stringBuilder);
			}
			return result;
		}

		/// <summary>
		/// Overwrites every price list entry whose current values equal the row's "Before" values
		/// with the row's "After" values. More than one entry can change if several match. The
		/// custom base data, assistant, text and default price fields are compared for both kinds
		/// of price object.
		/// </summary>
		private void UpdatePriceListByMaterialsOrType(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, string sPriceObject, int i)
		{
			long num = 0L;
			long num2 = 0L;
			long num3 = 0L;
			long num4 = 0L;
			long num5 = 0L;
			long num6 = 0L;
			decimal d = 0m;
			decimal d2 = 0m;
			string strA = "";
			string strB = "";
			string strA2 = "";
			string strB2 = "";
			long num7 = 0L;
			long num8 = 0L;
			long num9 = 0L;
			long num10 = 0L;
			long num11 = 0L;
			long num12 = 0L;
			long num13 = 0L;
			long num14 = 0L;
			string text = "";
			string strA3 = "";
			string text2 = "";
			string strA4 = "";
			string text3 = "";
			string strA5 = "";
			string text4 = "";
			string strA6 = "";
			string text5 = "";
			string strA7 = "";
			string text6 = "";
			string strA8 = "";
			string strA9 = string.Empty;
			string strB3 = string.Empty;
			for (int j = 0; j < docPriceListMaterials.Count; j++)
			{
				DynamicObject dynamicObject = docPriceListMaterials[j];
				// PriceObject is read from the row on each pass, so the sPriceObject argument has
				// no effect on matching.
				sPriceObject = Convert.ToString(doSalAdjustPriceMaterial["PriceObject"]);
				num11 = Convert.ToInt64(dynamicObject["DefBaseDataO_Id"]);
				num12 = Convert.ToInt64(doSalAdjustPriceMaterial["BeforeDefBaseDataO_Id"]);
				num13 = Convert.ToInt64(dynamicObject["DefBaseDataT_Id"]);
				num14 = Convert.ToInt64(doSalAdjustPriceMaterial["BeforeDefBaseDataT_Id"]);
				text = Convert.ToString(dynamicObject["DefAssistantO_Id"]);
				strA3 = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantO_Id"]);
				text2 = Convert.ToString(dynamicObject["DefAssistantT_Id"]);
				strA4 = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefAssistantT_Id"]);
				text3 = Convert.ToString(dynamicObject["DefTextO"]);
				strA5 = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextO"]);
				text4 = Convert.ToString(dynamicObject["DefTextT"]);
				strA6 = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefTextT"]);
				text5 = Convert.ToString(dynamicObject["DefaultPriceO"]);
				strA7 = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceO"]);
				text6 = Convert.ToString(dynamicObject["DefaultPriceT"]);
				strA8 = Convert.ToString(doSalAdjustPriceMaterial["BeforeDefPriceT"]);
				// Material rows compare material, unit, quantity, auxiliary property, BOM and
				// trimmed lot text, but not the effective and expiry dates read here.
				if (sPriceObject == "A")
				{
					num = Convert.ToInt64(dynamicObject["MaterialId_Id"]);
					num2 = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);
					num5 = Convert.ToInt64(dynamicObject["UnitId_Id"]);
					num6 = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);
					d = Convert.ToDecimal(dynamicObject["ToQty"]);
					d2 = Convert.ToDecimal(doSalAdjustPriceMaterial["ToQty"]);
					strA = Convert.ToString(dynamicObject["EffectiveDate"]);
					strB = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);
					strA2 = Convert.ToString(dynamicObject["ExpiryDate"]);
					strB2 = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);
					num7 = Convert.ToInt64(dynamicObject["AuxPropId_Id"]);
					num8 = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);
					num9 = Convert.ToInt64(dynamicObject["BomId_Id"]);
					num10 = Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"]);
					strA9 = Convert.ToString(dynamicObject["Lot_Text"]).Trim();
					strB3 = Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"]).Trim();
				}
				else if (sPriceObject == "B")
				{
					// Group rows never read the unit ids, so num5 and num6 stay at zero and the
					// unit test below always holds for them. A PriceObject other than A or B also
					// leaves the group, quantity and date values at zero or empty, so only the
					// custom fields decide the match.
					num3 = Convert.ToInt64(dynamicObject["MaterialGroupId_Id"]);
					num4 = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"]);
					d = Convert.ToDecimal(dynamicObject["ToQty"]);
					d2 = Convert.ToDecimal(doSalAdjustPriceMaterial["ToQty"]);
					strA = Convert.ToString(dynamicObject["EffectiveDate"]);
					strB = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);
					strA2 = Convert.ToString(dynamicObject["ExpiryDate"]);
					strB2 = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);
				}
				if (sPriceObject == "A")
				{
					// Dates and custom fields are compared as strings, so both sides must format
					// the same way to match. Quantities are compared as decimals, so 5 and 5.0 are
					// equal.
					if (num == num2 && num5 == num6 && d == d2 && num7 == num8 && num9 == num10 && strA9 == strB3 && num11 == num12 && num13 == num14 && text == strA3 && text2 == strA4 && text3 == strA5 && text4 == strA6 && text5 == strA7 && text6 == strA8)
					{
						// Material matches also take the row's BOM and lot, unlike group matches.
						dynamicObject["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
						dynamicObject["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
						dynamicObject["BomId_Id"] = doSalAdjustPriceMaterial["BomId_Id"];
						dynamicObject["Lot_Text"] = doSalAdjustPriceMaterial["Lot_Text"];
						dynamicObject["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
						dynamicObject["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
						dynamicObject["DefBaseDataO_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"];
						dynamicObject["DefBaseDataO"] = doSalAdjustPriceMaterial["AfterDefBaseDataO"];
						dynamicObject["DefBaseDataT_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"];
						dynamicObject["DefBaseDataT"] = doSalAdjustPriceMaterial["AfterDefBaseDataT"];
						dynamicObject["DefAssistantO_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantO_Id"];
						dynamicObject["DefAssistantO"] = doSalAdjustPriceMaterial["AfterDefAssistantO"];
						dynamicObject["DefAssistantT_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantT_Id"];
						dynamicObject["DefAssistantT"] = doSalAdjustPriceMaterial["AfterDefAssistantT"];
						dynamicObject["DefTextO"] = doSalAdjustPriceMaterial["AfterDefTextO"];
						dynamicObject["DefTextT"] = doSalAdjustPriceMaterial["AfterDefTextT"];
						dynamicObject["DefaultPriceO"] = doSalAdjustPriceMaterial["AfterDefPriceO"];
						dynamicObject["DefaultPriceT"] = doSalAdjustPriceMaterial["AfterDefPriceT"];
					}
				}
				else if (num3 == num4 && num5 == num6 && d == d2 && strA == strB && strA2 == strB2 && num11 == num12 && num13 == num14 && text == strA3 && text2 == strA4 && text3 == strA5 && text4 == strA6 && text5 == strA7 && text6 == strA8)
				{
					// Group matches require the entry's current dates to equal the row's Before
					// dates and then replace them with the After dates.
					dynamicObject["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
					dynamicObject["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
					dynamicObject["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
					dynamicObject["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
					dynamicObject["DefBaseDataO_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"];
					dynamicObject["DefBaseDataO"] = doSalAdjustPriceMaterial["AfterDefBaseDataO"];
					dynamicObject["DefBaseDataT_Id"] = doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"];
					dynamicObject["DefBaseDataT"] = doSalAdjustPriceMaterial["AfterDefBaseDataT"];
					dynamicObject["DefAssistantO_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantO_Id"];
					dynamicObject["DefAssistantO"] = doSalAdjustPriceMaterial["AfterDefAssistantO"];
					dynamicObject["DefAssistantT_Id"] = doSalAdjustPriceMaterial["AfterDefAssistantT_Id"];
					dynamicObject["DefAssistantT"] = doSalAdjustPriceMaterial["AfterDefAssistantT"];
					dynamicObject["DefTextO"] = doSalAdjustPriceMaterial["AfterDefTextO"];
					dynamicObject["DefTextT"] = doSalAdjustPriceMaterial["AfterDefTextT"];
					dynamicObject["DefaultPriceO"] = doSalAdjustPriceMaterial["AfterDefPriceO"];
					dynamicObject["DefaultPriceT"] = doSalAdjustPriceMaterial["AfterDefPriceT"];
				}
			}
		}

		/// <summary>
		/// Finds the existing entry with the same key as the new price, and either adds the new
		/// price as a fresh entry, overwrites the existing one, or cuts the existing one short. It
		/// throws if the new price would start on or before the existing entry's start without
		/// matching its period. isAffectPrice does not change the matching here.
		/// </summary>
		private void InsertPriceListByMaterialsOrType(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, bool isAffectPrice)
		{
			DynamicObjectType dynamicCollectionItemPropertyType = docPriceListMaterials.DynamicCollectionItemPropertyType;
			// Wraps the adjustment row so the inserted entry and the date checks read its typed
			// values.
			MetaPatEntryData metaPatEntryData = new MetaPatEntryData(doSalAdjustPriceMaterial);
			string text = Convert.ToString(doSalAdjustPriceMaterial["PriceObject"]);
			DynamicObject dynamicObject = null;
			if (StringUtils.EqualsIgnoreCase(text, "A"))
			{
				// Only entries that are not forbidden (ForbidStatus "B") can match. Custom fields
				// are matched against the row's After values, and lot text is compared without
				// trimming. Of several matches, the one with the latest expiry date is used.
				dynamicObject = (from p in docPriceListMaterials
				where p["MaterialId"] != null && Convert.ToInt64(p["MaterialId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]) && Convert.ToInt64(p["AuxPropId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]) && Convert.ToInt64(p["UnitId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]) && Convert.ToDecimal(p["ToQty"]) == Convert.ToDecimal(doSalAdjustPriceMaterial["ToQty"]) && p["ForbidStatus"].ToString() != "B" && Convert.ToInt64(p["BomId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["BomId_Id"]) && Convert.ToString(p["Lot_Text"]) == Convert.ToString(doSalAdjustPriceMaterial["Lot_Text"]) && Convert.ToInt64(p["DefBaseDataO_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"]) && Convert.ToInt64(p["DefBaseDataT_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"]) && Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"]) && Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"]) && Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"]) && Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"]) && Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"]) && Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"])
				orderby p["ExpiryDate"] descending
				select p).FirstOrDefault<DynamicObject>();
			}
			else
			{
				// Group matching checks material group and unit but leaves out auxiliary property,
				// BOM and lot, because those belong to single materials.
				dynamicObject = (from p in docPriceListMaterials
				where p["MaterialGroupId"] != null && Convert.ToInt64(p["MaterialGroupId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MaterialGroupId_Id"]) && Convert.ToInt64(p["UnitId_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]) && Convert.ToDecimal(p["ToQty"]) == Convert.ToDecimal(doSalAdjustPriceMaterial["ToQty"]) && p["ForbidStatus"].ToString() != "B" && Convert.ToInt64(p["DefBaseDataO_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AfterDefBaseDataO_Id"]) && Convert.ToInt64(p["DefBaseDataT_Id"]) == Convert.ToInt64(doSalAdjustPriceMaterial["AfterDefBaseDataT_Id"]) && Convert.ToString(p["DefAssistantO_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantO_Id"]) && Convert.ToString(p["DefAssistantT_Id"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefAssistantT_Id"]) && Convert.ToString(p["DefTextO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextO"]) && Convert.ToString(p["DefTextT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefTextT"]) && Convert.ToString(p["DefaultPriceO"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceO"]) && Convert.ToString(p["DefaultPriceT"]) == Convert.ToString(doSalAdjustPriceMaterial["AfterDefPriceT"])
				orderby p["ExpiryDate"] descending
				select p).FirstOrDefault<DynamicObject>();
			}
			// With no matching entry there is nothing to overlap, so the new price is simply
			// appended.
			bool flag = dynamicObject == null;
			if (flag)
			{
				PlanBatchAuditMethod.InsertPriceEntry(metaPatEntryData, docPriceListMaterials, dynamicCollectionItemPropertyType);
			}
			else
			{
				DateTime d = Convert.ToDateTime(dynamicObject["EffectiveDate"]);
				DateTime d2 = Convert.ToDateTime(dynamicObject["ExpiryDate"]);
				// Same period on both sides means the new price replaces the entry in place rather
				// than adding a row.
				if (d == metaPatEntryData.EffectiveDate && d2 == metaPatEntryData.ExpiryDate)
				{
					DynamicObject priceListEntry = dynamicObject;
					bool flag2 = priceListEntry != null;
					if (flag2)
					{
						priceListEntry["Price"] = doSalAdjustPriceMaterial["AfterPrice"];
						priceListEntry["DownPrice"] = doSalAdjustPriceMaterial["AfterDownPrice"];
						priceListEntry["EffectiveDate"] = doSalAdjustPriceMaterial["AfterEffDate"];
						priceListEntry["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
					}
				}
				else if (d < metaPatEntryData.EffectiveDate)
				{
					// The existing entry started earlier and runs past the new start date, so the
					// two periods overlap.
					bool flag3 = d < metaPatEntryData.EffectiveDate && d2 > metaPatEntryData.EffectiveDate;
					if (flag3)
					{
						DynamicObject priceListEntry2 = dynamicObject;
						bool flag4 = priceListEntry2 != null;
						if (flag4)
						{
							// For example, an entry dated 1 Jan to 31 Dec and a new start of 1 Jul
							// give the old entry an expiry of 30 Jun, and a new row is added from
							// 1 Jul.
							priceListEntry2["ExpiryDate"] = metaPatEntryData.EffectiveDate.AddDays(-1.0);
							PlanBatchAuditMethod.InsertPriceEntry(metaPatEntryData, docPriceListMaterials, dynamicCollectionItemPropertyType);
						}
					}
					else
					{
						// The old entry ends on or before the new start, so it is left as it is
						// and only the new row is added.
						bool flag5 = d2 <= metaPatEntryData.EffectiveDate;
						if (flag5)
						{
							PlanBatchAuditMethod.InsertPriceEntry(metaPatEntryData, docPriceListMaterials, dynamicCollectionItemPropertyType);
						}
					}
				}
				else
				{
					// This branch is reached only when the existing start is on or after the new
					// start, with a different period. That case is refused because the two entries
					// would conflict.
					bool flag6 = d >= metaPatEntryData.EffectiveDate;
					if (flag6)
					{
						throw new KDException("", ResManager.LoadKDString("调价表更新价目表失败。原因如下：与对应价目表存在物料、物料属性、辅助属性、至相同情况下，新记录的生效日小于或等于原记录的生效日）", "005129030003478", SubSystemType.SCM, new object[0]));
					}
				}
			}
		}

		/// <summary>
		/// Builds a fresh price list entry from the wrapped adjustment row and appends it. The new
		/// entry is saved only through the save of its owning price list.
		/// </summary>
		private static void InsertPriceEntry(MetaPatEntryData salAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, DynamicObjectType doType)
		{
			DynamicObject dynamicObject = new DynamicObject(doType);
			// The sequence continues from the current count, so a list with 3 entries gets Seq 4.
			dynamicObject["Seq"] = docPriceListMaterials.Count + 1;
			dynamicObject["UnitId_Id"] = salAdjustPriceMaterial.UnitId;
			dynamicObject["UnitId"] = salAdjustPriceMaterial.UnitIdObj;
			// The price base is fixed at 1, so Price applies per single unit.
			dynamicObject["PriceBase"] = 1;
			dynamicObject["ToQty"] = salAdjustPriceMaterial.ToQty;
			dynamicObject["Price"] = salAdjustPriceMaterial.AfterPrice;
			dynamicObject["DownPrice"] = salAdjustPriceMaterial.DownPrice;
			dynamicObject["EffectiveDate"] = salAdjustPriceMaterial.EffectiveDate;
			dynamicObject["ExpiryDate"] = salAdjustPriceMaterial.ExpiryDate;
			// The new entry starts as not forbidden, with forbidder and forbid date cleared, so
			// later lookups can match it.
			dynamicObject["ForbidStatus"] = "A";
			dynamicObject["ForbiderId_Id"] = 0;
			dynamicObject["ForbiderId"] = null;
			dynamicObject["ForbidDate"] = null;
			dynamicObject["AuxPropId_Id"] = salAdjustPriceMaterial.AuxPropId;
			dynamicObject["AuxPropId"] = salAdjustPriceMaterial.AuxPropIdObj;
			dynamicObject["MaterialTypeId_Id"] = salAdjustPriceMaterial.MaterialTypeId;
			dynamicObject["MaterialTypeId"] = salAdjustPriceMaterial.MaterialTypeIdObj;
			dynamicObject["MaterialId_Id"] = salAdjustPriceMaterial.MaterialId;
			dynamicObject["MaterialId"] = salAdjustPriceMaterial.MaterialIdObj;
			dynamicObject["MaterialGroupId_Id"] = salAdjustPriceMaterial.MaterialGroupId;
			dynamicObject["MaterialGroupId"] = salAdjustPriceMaterial.MaterialGroupIdObj;
			dynamicObject["RowAuditStatus"] = "A";
			dynamicObject["BomId_Id"] = salAdjustPriceMaterial.BomId;
			dynamicObject["Lot_Text"] = salAdjustPriceMaterial.LotText;
			dynamicObject["DefBaseDataO_Id"] = salAdjustPriceMaterial.AfterDefBaseDataOId;
			dynamicObject["DefBaseDataO"] = salAdjustPriceMaterial.AfterDefBaseDataO;
			dynamicObject["DefBaseDataT_Id"] = salAdjustPriceMaterial.AfterDefBaseDataTId;
			dynamicObject["DefBaseDataT"] = salAdjustPriceMaterial.AfterDefBaseDataT;
			dynamicObject["DefAssistantO_Id"] = salAdjustPriceMaterial.AfterDefAssistantOId;
			dynamicObject["DefAssistantO"] = salAdjustPriceMaterial.AfterDefAssistantO;
			dynamicObject["DefAssistantT_Id"] = salAdjustPriceMaterial.AfterDefAssistantTId;
			dynamicObject["DefAssistantT"] = salAdjustPriceMaterial.AfterDefAssistantT;
			dynamicObject["DefTextO"] = salAdjustPriceMaterial.AfterDefTextO;
			dynamicObject["DefTextT"] = salAdjustPriceMaterial.AfterDefTextT;
			dynamicObject["DefaultPriceO"] = salAdjustPriceMaterial.AfterDefPriceO;
			dynamicObject["DefaultPriceT"] = salAdjustPriceMaterial.AfterDefPriceT;
			docPriceListMaterials.Add(dynamicObject);
		}

		/// <summary>
		/// Sets the expiry of every entry that matches the row on material, unit, quantity and the
		/// Before dates to the row's After expiry date. When isAffectPrice is true, the auxiliary
		/// property must match as well.
		/// </summary>
		private void IsExistsMaterailsByCondition(DynamicObject doSalAdjustPriceMaterial, DynamicObjectCollection docPriceListMaterials, string sPriceObject, int row, bool isAffectPrice)
		{
			long num = 0L;
			long num2 = 0L;
			long num3 = 0L;
			long num4 = 0L;
			decimal d = 0m;
			decimal d2 = 0m;
			string text = "";
			string strB = "";
			string text2 = "";
			string strB2 = "";
			long num5 = 0L;
			long num6 = 0L;
			for (int i = 0; i < docPriceListMaterials.Count; i++)
			{
				DynamicObject dynamicObject = docPriceListMaterials[i];
				num = Convert.ToInt64(dynamicObject["MaterialId_Id"]);
				num2 = Convert.ToInt64(doSalAdjustPriceMaterial["MaterialId_Id"]);
				num3 = Convert.ToInt64(dynamicObject["UnitId_Id"]);
				num4 = Convert.ToInt64(doSalAdjustPriceMaterial["MatUnitId_Id"]);
				// Quantities pass through Int64 first, which rounds half to even. For example, 2.4
				// and 2.5 both become 2 and compare equal, while 2.6 becomes 3.
				d = Convert.ToInt64(dynamicObject["ToQty"]);
				d2 = Convert.ToInt64(doSalAdjustPriceMaterial["ToQty"]);
				text = Convert.ToString(dynamicObject["EffectiveDate"]);
				strB = Convert.ToString(doSalAdjustPriceMaterial["BeforeEffDate"]);
				text2 = Convert.ToString(dynamicObject["ExpiryDate"]);
				strB2 = Convert.ToString(doSalAdjustPriceMaterial["BeforeUnEffDate"]);
				num5 = Convert.ToInt64(dynamicObject["AuxPropId_Id"]);
				num6 = Convert.ToInt64(doSalAdjustPriceMaterial["AuxPropId_Id"]);
				// The auxiliary property takes part in the match only when it affects price;
				// otherwise entries that differ only in that property match too.
				if (isAffectPrice)
				{
					if (num == num2 && num3 == num4 && d == d2 && text == strB && text2 == strB2 && num5 == num6)
					{
						dynamicObject["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
					}
				}
				else if (num == num2 && num3 == num4 && d == d2 && text == strB && text2 == strB2)
				{
					dynamicObject["ExpiryDate"] = doSalAdjustPriceMaterial["AfterUnEffDate"];
				}
			}
		}
	}
}
