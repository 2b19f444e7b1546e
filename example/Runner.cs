// The host's part: creates a plug-in, hands it the input's bills, calls its events in the host's order and prints
// what came out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Kingdee.BOS;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow.PlugIn;
using Kingdee.BOS.Core.BusinessFlow.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Warn.PlugIn;
using Kingdee.BOS.Core.Warn.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Core.ConvertBusinessService.LotPickArgs;
using StandIn;

namespace Example
{
    /// <summary>
    /// Each Run starts by resetting the shared static state: the Host's answers, database and log,
    /// and the MetaDataService form registry. Without that reset, a later run in the same process
    /// would see an earlier run's forms and log lines. It then builds forms, bills, context and
    /// option from the input, calls the events of whichever plug-in base type matches, and ends
    /// with Finish on both the normal path and the exception path.
    /// </summary>
    public static class Runner
    {
        /// <summary>Runs the plug-in named by its full name or its tail on the input; returns the exit code.</summary>
        public static int Run(string plugInName, string json, TextWriter output)
        {
            // Everything up to the try block runs unguarded. Invalid JSON, a top level that is not
            // an object, an unknown plug-in name or a throwing constructor leaves Run as an
            // exception instead of the exit code 1.
            JsonObject input = JsonNode.Parse(json).AsObject();
            // The "answers" and "database" sections may be absent; a missing or non-matching node
            // reaches Reset as null.
            Host.Reset(input["answers"] as JsonObject, input["database"] as JsonArray);
            MetaDataService.Forms.Clear();
            // The extra forms are registered before the main one, so a plug-in can look them up by
            // id. A main form with the same id as one of them replaces it in the registry.
            foreach (var form in input["forms"] as JsonObject ?? new JsonObject())
            {
                Form((JsonObject)form.Value, form.Key);
            }
            // The main form's metadata is read from the input's root object itself, under "formId"
            // or "Form" when absent.
            BusinessInfo info = Form(input, (string)input["formId"] ?? "Form");
            DynamicObject[] bills = Bills(input["bills"] as JsonArray, info);
            // A missing "context" becomes an empty JSON object, so a Context is still built.
            Context ctx = (Context)Host.ToValue(input["context"] ?? new JsonObject(), typeof(Context));
            OperateOption option = Option(input["option"] as JsonObject);
            JsonObject ev = input["event"] as JsonObject ?? new JsonObject();
            // The true argument lets a non-public parameterless constructor be used.
            object plugIn = Activator.CreateInstance(FindType(plugInName), true);
            try
            {
                // The first matching case wins. A class matching none of them runs no event, yet
                // Finish still prints the input bills and Run returns 0.
                switch (plugIn)
                {
                    case AbstractOperationServicePlugIn operation:
                        bills = Operate(operation, ctx, info, bills, option, (string)input["operation"], output);
                        break;
                    case AbstractValidator validator:
                        // The event's "entityKey" replaces the validator's own entity key only
                        // when present.
                        validator.EntityKey = (string)ev["entityKey"] ?? validator.EntityKey;
                        Validate(new List<AbstractValidator> { validator }, ctx, info, bills, (string)input["operation"], output);
                        break;
                    case AbstractConvertPlugIn convert:
                        bills = Convert(convert, ctx, info, bills, option, ev, output);
                        break;
                    case AbstractBusinessFlowServicePlugIn writeBack:
                        bills = WriteBack(writeBack, ctx, info, bills, option, ev, output);
                        break;
                    case IScheduleService schedule:
                        // A schedule runs with the context alone; the bills are only printed
                        // afterwards by Finish.
                        schedule.Run(ctx, new Schedule());
                        break;
                    case AbstractWarnServicePlugIn warn:
                        Warn(warn, ctx, ev, output);
                        break;
                    case AbstractLotPickPlugIn lotPick:
                        lotPick.BillInfo = info;
                        // The lot-pick plug-in gets the filter text from "event.filter" and then
                        // the whole data set of the input bills, grouped by entity.
                        output.WriteLine("filter: " + lotPick.RegexCurRowPickFilterString(new RegexCurRowPickFilterStringArgs { FilterString = (string)ev["filter"] }));
                        lotPick.AfterPicking(new AfterPickingArgs { DatEntitySet = DataSet(bills, info) });
                        break;
                }
                // In the catch below, bills still holds its value from before the failing call. If
                // Operate throws, for example, the printed bills are the input bills, not the ones
                // that passed validation.
                Finish(bills, option, output);
                return 0;
            }
            catch (Exception ex)
            {
                Finish(bills, option, output);
                // Exceptions from reflection-invoked members arrive wrapped in
                // TargetInvocationException, and only this one level is unwrapped. An
                // InvalidOperationException with message "m" prints "exception
                // InvalidOperationException: m"; a KDException with a non-empty Code also shows
                // the code after the type name.
                Exception inner = ex is TargetInvocationException ? ex.InnerException : ex;
                string code = (inner as KDException)?.Code;
                output.WriteLine("exception " + inner.GetType().Name + (string.IsNullOrEmpty(code) ? "" : " " + code) + ": " + inner.Message);
                return 1;
            }
        }

        private static Type FindType(string name)
        {
            // Only non-abstract types of the assembly holding WriteBackCommon are searched. '+' in
            // nested type names is turned into '.', so "Outer.Inner" can name a nested class.
            // "WriteBackCommon" alone matches
            // "Kingdee.K3.SCM.App.Sal.ServicePlugIn.WriteBackCommon" as a tail after a dot.
            Type[] types = typeof(Kingdee.K3.SCM.App.Sal.ServicePlugIn.WriteBackCommon).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && (t.FullName.Replace('+', '.') == name || t.FullName.Replace('+', '.').EndsWith("." + name))).ToArray();
            // No match and several matches both fail here, with the count and the candidates in
            // the message.
            if (types.Length != 1)
            {
                throw new ArgumentException(types.Length + " plug-in classes are named " + name + ": " + string.Join(", ", types.Select(t => t.FullName)));
            }
            return types[0];
        }

        /// <summary>
        /// Builds a form's metadata from the input: "entities" gives entity keys by the property holding their rows,
        /// "fields" declares fields whose property or kind differ ({"FKey": {"property", "kind", "entity"}}).
        /// </summary>
        private static BusinessInfo Form(JsonObject node, string formId)
        {
            // Each entity value must be a JSON string, or the cast throws.
            Dictionary<string, string> entities = (node["entities"] as JsonObject ?? new JsonObject()).ToDictionary(e => e.Key, e => (string)e.Value);
            BusinessInfo info = new BusinessInfo(formId, new DynamicObjectType(formId), entities);
            info.MainOrgFieldKey = (string)node["mainOrgField"];
            // The form is registered before its fields are added. Because the registry holds this
            // same BusinessInfo, the fields added below are still visible through it.
            MetaDataService.Forms[formId] = new FormMetadata(info);
            foreach (var field in node["fields"] as JsonObject ?? new JsonObject())
            {
                // A field given as a plain string is shorthand for its property name. "FQty":
                // "Qty" becomes property Qty, kind Field, on entity FBillHead.
                JsonObject declared = field.Value as JsonObject ?? new JsonObject { ["property"] = (string)field.Value };
                // The kind is looked up as a type in Field's own namespace. An unknown kind gives
                // a null type, and CreateInstance then throws.
                Type kind = typeof(Field).Assembly.GetType(typeof(Field).Namespace + "." + ((string)declared["kind"] ?? "Field"));
                Field f = (Field)Activator.CreateInstance(kind);
                f.Key = field.Key;
                // Without a declared property, the key minus its first character is used, so
                // "FQty" maps to "Qty".
                f.PropertyName = (string)declared["property"] ?? field.Key.Substring(1);
                f.Entity = info.GetEntity((string)declared["entity"] ?? "FBillHead");
                info.AddField(f);
            }
            return info;
        }

        private static DynamicObject[] Bills(JsonArray node, BusinessInfo info)
        {
            // Every element must be a JSON object. An absent array gives no bills, and all bills
            // get the main form's object type.
            return (node ?? new JsonArray()).Select(b => Host.ToObject((JsonObject)b, info.GetDynamicObjectType())).ToArray();
        }

        private static OperateOption Option(JsonObject node)
        {
            OperateOption option = new OperateOption();
            // Input variables are stored as detached JSON copies. Finish relies on that: it skips
            // values that are still JsonNode, so only variables the plug-in set or replaced get
            // printed.
            foreach (var variable in node?["variables"] as JsonObject ?? new JsonObject())
            {
                option.SetVariableValue(variable.Key, variable.Value?.DeepClone());
            }
            foreach (JsonNode flag in node?["flags"] as JsonArray ?? new JsonArray())
            {
                option.InteractionFlags.Add((string)flag);
            }
            return option;
        }

        /// <summary>The bills (FBillHead) or the rows of an entity, with their places.</summary>
        private static ExtendedDataEntity[] Extended(DynamicObject[] bills, BusinessInfo info, string entityKey)
        {
            // An unknown entity or one without an entry name is treated as the head, giving one
            // entity per bill at row 0. Otherwise rows are flattened across bills with (bill
            // index, row index within that bill). Two bills with 2 and 1 rows give (0,0), (0,1),
            // (1,0).
            string entryName = info.GetEntity(entityKey)?.EntryName;
            if (entryName == null)
            {
                return bills.Select((b, i) => new ExtendedDataEntity(b, i, 0)).ToArray();
            }
            return bills.SelectMany((b, i) => Rows(b, entryName).Select((r, j) => new ExtendedDataEntity(r, i, j))).ToArray();
        }

        private static IEnumerable<DynamicObject> Rows(DynamicObject obj, string entryName)
        {
            // The names are copied first because reading a collection below may touch the object.
            // A collection with the entry name (case ignored) yields its rows and is not searched
            // further. Any other collection is searched row by row, so sub-entry rows are found
            // under their parent rows.
            foreach (string name in obj.DynamicObjectType.CollectionNames.ToList())
            {
                foreach (DynamicObject row in obj[name] as DynamicObjectCollection ?? new DynamicObjectCollection(null))
                {
                    if (string.Equals(name, entryName, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return row;
                    }
                    else
                    {
                        foreach (DynamicObject child in Rows(row, entryName))
                        {
                            yield return child;
                        }
                    }
                }
            }
        }

        private static ExtendedDataEntitySet DataSet(DynamicObject[] bills, BusinessInfo info)
        {
            ExtendedDataEntitySet set = new ExtendedDataEntitySet();
            // One group per entity of the form, keyed by entity key, all built from the same
            // bills.
            foreach (var entity in info.Entrys)
            {
                set.AddExtendedDataEntities(entity.Key, Extended(bills, info, entity.Key));
            }
            return set;
        }

        private static DynamicObject[] Operate(AbstractOperationServicePlugIn plugIn, Context ctx, BusinessInfo info, DynamicObject[] bills, OperateOption option, string operation, TextWriter output)
        {
            // The members are set before any event because the events read them; the operation
            // string serves as both id and operation.
            plugIn.Context = ctx;
            plugIn.BusinessInfo = info;
            plugIn.Option = option;
            plugIn.OperationResult = new OperationResult();
            plugIn.FormOperation = new FormOperation { Id = operation, Operation = operation };
            PreparePropertysEventArgs prepare = new PreparePropertysEventArgs();
            // This prints the field keys the plug-in asks to have loaded.
            plugIn.OnPreparePropertys(prepare);
            output.WriteLine("field keys: " + string.Join(", ", prepare.FieldKeys));
            AddValidatorsEventArgs add = new AddValidatorsEventArgs { DataEntities = bills };
            plugIn.OnAddValidators(add);
            // Only bills that passed validation go on. When none pass, the transaction events are
            // skipped, but the operation result is still printed.
            bills = Validate(add.Validators, ctx, info, bills, operation, output);
            if (bills.Length > 0)
            {
                // The selected rows are the bills at head level, with row index 0.
                ExtendedDataEntity[] selected = Extended(bills, info, "FBillHead");
                var before = new BeforeExecuteOperationTransaction { SelectedRows = selected };
                plugIn.BeforeExecuteOperationTransaction(before);
                var begin = new BeginOperationTransactionArgs { DataEntitys = bills };
                plugIn.BeginOperationTransaction(begin);
                Args("begin", begin, output);
                // A cancel in either the before or the begin arguments skips both the end and the
                // after events.
                if (!before.Cancel && !begin.CancelOperation)
                {
                    plugIn.EndOperationTransaction(new EndOperationTransactionArgs { DataEntitys = bills });
                    plugIn.AfterExecuteOperationTransaction(new AfterExecuteOperationTransaction { DataEntitys = bills, SelectedRows = selected });
                }
            }
            // The result is read back from the plug-in, so a result object the plug-in replaced is
            // the one printed.
            IOperationResult result = plugIn.OperationResult;
            result.ValidationErrors.ForEach(e => output.WriteLine("result error: " + e));
            result.OperateResult.ForEach(r => output.WriteLine("result: " + r.Name + " " + r.PKValue + " " + r.SuccessStatus + " " + r.Message));
            return bills;
        }

        /// <summary>Runs the validators on their entities; bills with an error go no further, and a fatal error stops all, as in the host.</summary>
        private static DynamicObject[] Validate(List<AbstractValidator> validators, Context ctx, BusinessInfo info, DynamicObject[] bills, string operation, TextWriter output)
        {
            // One context is shared by all validators, so their errors add up before the bills are
            // filtered.
            ValidateContext validateContext = new ValidateContext { OperationNumber = operation };
            foreach (AbstractValidator validator in validators)
            {
                output.WriteLine("validator " + validator.GetType().Name + Settings(validator));
                validator.Context = ctx;
                // Each validator gets entities at the level of its own EntityKey.
                validator.Validate(Extended(bills, info, validator.EntityKey), validateContext, ctx);
            }
            validateContext.Errors.ForEach(e => output.WriteLine("error: " + e));
            // DataEntityIndex is the bill index set by Extended, so an error on any row stops its
            // whole bill. With 3 bills and an error on a row of bill 1, bills 0 and 2 pass and "1
            // bill(s) stopped" is printed. A single FatalError stops all bills.
            HashSet<int> failed = validateContext.Errors.Select(e => e.DataEntityIndex).ToHashSet();
            bool fatal = validateContext.Errors.Any(e => e.Level == ErrorLevel.FatalError);
            DynamicObject[] passed = bills.Where((b, i) => !fatal && !failed.Contains(i)).ToArray();
            if (passed.Length < bills.Length)
            {
                output.WriteLine(passed.Length == 0 ? "operation stopped" : (bills.Length - passed.Length) + " bill(s) stopped");
            }
            return passed;
        }

        private static DynamicObject[] Convert(AbstractConvertPlugIn plugIn, Context ctx, BusinessInfo info, DynamicObject[] bills, OperateOption option, JsonObject ev, TextWriter output)
        {
            plugIn.Context = ctx;
            plugIn.Option = option;
            // Each argument object is printed after its handler, so the plug-in's changes to it
            // show.
            var filter = new ParseFilterEventArgs { FilterPolicySQL = (string)ev["filter"], PlugFilterDesc = (string)ev["filterDesc"] };
            plugIn.OnParseFilter(filter);
            Args("filter", filter, output);
            var selected = new InSelectedRowEventArgs { PkKey = (string)ev["pkKey"], SelectedRows = (List<ListSelectedRow>)Host.ToValue(ev["selectedRows"] ?? new JsonArray(), typeof(List<ListSelectedRow>)) };
            plugIn.OnInSelectedRow(selected);
            Args("selected rows", selected, output);
            var query = new QueryBuilderParemeterEventArgs();
            plugIn.OnQueryBuilderParemeter(query);
            Args("query", query, output);
            // "draw" must be a JSON bool when present, or the cast throws. Drawing uses the draw
            // variants of the source-data and create-target events.
            bool draw = ev["draw"] != null && (bool)ev["draw"];
            GetSourceDataEventArgs source = draw ? new GetDrawSourceDataEventArgs() : new GetSourceDataEventArgs();
            source.Context = ctx;
            // The source rows are built with no object type, and each is printed after the plug-in
            // has seen them.
            source.SourceData = Host.ToCollection(ev["sourceData"] as JsonArray ?? new JsonArray(), null, null);
            if (draw)
            {
                plugIn.OnGetDrawSourceData((GetDrawSourceDataEventArgs)source);
            }
            else
            {
                plugIn.OnGetSourceData(source);
            }
            source.SourceData.ToList().ForEach(r => output.WriteLine("source row: " + r));
            var group = new BeforeGroupByEventArgs { HeadGroupKey = (string)ev["headGroupKey"] };
            plugIn.OnBeforeGroupBy(group);
            Args("group by", group, output);
            if (draw)
            {
                // The draw target is the first input bill, or null when there are none.
                plugIn.OnCreateDrawTarget(new CreateDrawTargetEventArgs { TargetData = bills.FirstOrDefault() });
            }
            var mapping = new BeforeFieldMappingEventArgs();
            plugIn.OnBeforeFieldMapping(mapping);
            Args("field mapping", mapping, output);
            // The input bills stand for the converted target bills. One data set is shared by
            // every later event, so a change made in one is seen by the next. The result is
            // whatever head entities the set holds after AfterConvert.
            ExtendedDataEntitySet set = DataSet(bills, info);
            plugIn.OnAfterFieldMapping(new AfterFieldMappingEventArgs { TargetBusinessInfo = info, TargetExtendDataEntitySet = set });
            var link = new CreateLinkEventArgs { Context = ctx, TargetBusinessInfo = info, TargetExtendedDataEntities = set };
            plugIn.OnCreateLink(link);
            // The same link arguments go to both link events.
            plugIn.OnAfterCreateLink(link);
            plugIn.AfterConvert(new AfterConvertEventArgs { Context = ctx, TargetBusinessInfo = info, Result = set });
            return set.FindByEntityKey("FBillHead").Select(b => b.DataEntity).ToArray();
        }

        /// <summary>
        /// A write-back from the input's bills (the plug-in's own form) to the source bills of event.source. Each of
        /// event.rules is one rule's row: rule id, commit field, the source bill and row, and the own row it links.
        /// </summary>
        private static DynamicObject[] WriteBack(AbstractBusinessFlowServicePlugIn plugIn, Context ctx, BusinessInfo info, DynamicObject[] bills, OperateOption option, JsonObject ev, TextWriter output)
        {
            JsonObject sourceNode = ev["source"] as JsonObject ?? new JsonObject();
            // The source form is registered like any other form, replacing a registered form of
            // the same id.
            BusinessInfo sourceInfo = Form(sourceNode, (string)sourceNode["formId"] ?? "Source");
            DynamicObject[] sources = Bills(sourceNode["bills"] as JsonArray, sourceInfo);
            plugIn.Context = ctx;
            plugIn.BusinessInfo = info;
            // The plug-in gets its own list. Adding or removing list items is not seen in the
            // returned bills, but changes to the bill objects are.
            plugIn.DynamicObjects = bills.ToList();
            plugIn.OperateOption = option;
            plugIn.OperationNumber = (string)ev["operation"];
            var read = new AfterCustomReadFieldsEventArgs { SourceBusinessInfo = sourceInfo };
            plugIn.AfterCustomReadFields(read);
            output.WriteLine("read field keys: " + string.Join(", ", read.FieldKeys));
            plugIn.BeforeTrackBusinessFlow(new BeforeTrackBusinessFlowEventArgs());
            foreach (JsonObject rule in (ev["rules"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                // All indices default to 0, and an index out of range throws. Extended gets a
                // single bill here, so "sourceRow" counts only that bill's rows of "sourceEntity".
                DynamicObject sourceBill = sources[(int?)rule["sourceBill"] ?? 0];
                DynamicObject sourceRow = Extended(new[] { sourceBill }, sourceInfo, (string)rule["sourceEntity"] ?? "FBillHead")[(int?)rule["sourceRow"] ?? 0].DataEntity;
                DynamicObject ownRow = Extended(new[] { bills[(int?)rule["bill"] ?? 0] }, info, (string)rule["entity"] ?? "FBillHead")[(int?)rule["row"] ?? 0].DataEntity;
                // An "Id" that is missing or null converts to 0. Op falls back to the plug-in's
                // operation number.
                var ruleRow = new WRule<Id>
                {
                    Row = new WRuleRow<Id> { Id = new Id { EId = System.Convert.ToInt64(ownRow["Id"]) }, SId = new Id { EId = System.Convert.ToInt64(sourceRow["Id"]) }, DataEntity = ownRow },
                    TargetDataEntity = ownRow,
                    Val = (decimal?)rule["val"] ?? 0,
                    WT = (int?)rule["wt"] ?? 0,
                    Op = (string)rule["op"] ?? plugIn.OperationNumber,
                    HistorySourceRows = (List<WRuleHistory>)Host.ToValue(rule["history"] ?? new JsonArray(), typeof(List<WRuleHistory>))
                };
                // One argument object serves both RuleFirstRunning and AfterCommitAmount, since it
                // derives from both argument types. What the plug-in sets in the first is seen in
                // the second. The source commit value defaults to the rule's value.
                var commit = new WriteBackLogicEventArgs
                {
                    SourceBusinessInfo = sourceInfo,
                    SourceActiveRow = sourceRow,
                    SourceDataObject = sourceBill,
                    SourceCommitField = sourceInfo.GetField((string)rule["commitField"] ?? "FId"),
                    Rule = new WriteBackRuleElement { Id = (string)rule["rule"] },
                    WriteBackRuleRow = ruleRow,
                    WriteBackSourceRow = new WSRow<Id> { Val = (decimal?)rule["sourceVal"] ?? ruleRow.Val }
                };
                plugIn.RuleFirstRunning(commit);
                plugIn.AfterCommitAmount(commit);
                var close = new BeforeCloseRowEventArgs { SourceBusinessInfo = sourceInfo, SourceDataObject = sourceBill };
                plugIn.BeforeCloseRow(close);
                // A cancelled close is only reported.
                if (close.Cancel)
                {
                    output.WriteLine("close row cancelled: " + sourceRow);
                }
                plugIn.AfterCloseRow(new AfterCloseRowEventArgs { SourceBusinessInfo = sourceInfo, SourceActiveRow = sourceRow, EntryCloseFieldStatus = (string)rule["closeStatus"] });
            }
            plugIn.AfterSaveWriteBackData(new AfterSaveWriteBackDataEventArgs());
            plugIn.FinishWriteBack(new FinishWriteBackEventArgs());
            // The source bills are printed after the whole write-back, so the plug-in's changes to
            // them show; the own bills are printed by Finish.
            sources.ToList().ForEach(s => Dump("source bill", s, output));
            return bills;
        }

        private static void Warn(AbstractWarnServicePlugIn plugIn, Context ctx, JsonObject ev, TextWriter output)
        {
            plugIn.Context = ctx;
            var condition = new AfterWarnConditionParseArgs { Filter = (string)ev["filter"] };
            // A missing custom filter becomes an object with no type built from an empty JSON
            // object.
            condition.WarnCondition.CustomFilterObject = Host.ToObject(ev["customFilter"] as JsonObject ?? new JsonObject(), null);
            plugIn.AfterWarnConditionParse(condition);
            Args("condition", condition, output);
            var before = new BeforeParseWarnMessageEventArgs();
            plugIn.BeforeParseWarnMessage(before);
            Args("message fields", before, output);
            var after = new AfterParseWarnMessageEventArgs();
            // Mobile sending is on only when "sendMobile" is a JSON true.
            after.WarnMessage.IsSendMobileMessage = ev["sendMobile"] != null && (bool)ev["sendMobile"];
            foreach (JsonObject message in (ev["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                // Each input message becomes an entity with its data row, content and mobile
                // styles.
                var entity = new WarnMessageEntity { DataRow = Host.ToObject(message["dataRow"] as JsonObject ?? new JsonObject(), null), MessageEntity = new MessageEntity { Content = (string)message["content"] } };
                entity.MobileMessage.Styles.AddRange((List<Kingdee.BOS.Core.Warn.Message.WarnMobileMessageStyle>)Host.ToValue(message["styles"] ?? new JsonArray(), typeof(List<Kingdee.BOS.Core.Warn.Message.WarnMobileMessageStyle>)));
                after.WarnMessage.MessageEntityList.Add(entity);
            }
            plugIn.AfterParseWarnMessage(after);
            // Every entity in the list is printed after the plug-in, including ones it added. Each
            // is cast to MessageEntity.
            foreach (var entity in after.WarnMessage.MessageEntityList)
            {
                output.WriteLine("message: " + ((MessageEntity)entity.MessageEntity).Content + string.Concat(entity.MobileMessage.Styles.Select(s => " | " + s.Key + "=" + s.Value)));
            }
        }

        private static void Finish(DynamicObject[] bills, OperateOption option, TextWriter output)
        {
            // A variable given as JSON null arrives as null and is printed; input variables the
            // plug-in left alone stay JsonNode and are skipped.
            foreach (var variable in option.Variables.Where(v => v.Value is not JsonNode))
            {
                output.WriteLine("option " + variable.Key + " = " + Host.Format(variable.Value));
            }
            foreach (DynamicObject bill in bills)
            {
                Dump("bill", bill, output);
            }
            // The host log comes last, for example the lock, set and close lines written by a bill
            // view.
            Host.Log.ForEach(output.WriteLine);
        }

        private static void Dump(string label, DynamicObject obj, TextWriter output)
        {
            output.WriteLine(label + " " + obj);
            // The rows under the object are indented by two spaces.
            Host.RowLines(obj, "  ").ToList().ForEach(output.WriteLine);
        }

        /// <summary>Prints what a plug-in can set on event arguments: texts, flags and lists of them.</summary>
        private static void Args(string label, object e, TextWriter output)
        {
            // Only string, bool and generic properties are printed, and generics whose first type
            // argument is ListSelectedRow are left out. Null, false and empty collections are
            // skipped. If nothing remains, the label is not printed either.
            var values = e.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) || p.PropertyType == typeof(bool)
                || (p.PropertyType.IsGenericType && p.PropertyType.GetGenericArguments()[0] != typeof(ListSelectedRow)))
                .Select(p => (p.Name, Value: p.GetValue(e))).Where(v => v.Value != null && v.Value is not false && !(v.Value is ICollection c && c.Count == 0));
            if (values.Any())
            {
                output.WriteLine(label + ": " + string.Join(", ", values.Select(v => v.Name + "=" + Host.Format(v.Value))));
            }
        }

        private static string Settings(AbstractValidator validator)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // All instance properties, public or not, are read except Context and indexers. Fields
            // whose names contain '<' are left out: they are the hidden storage of
            // auto-properties, which already appear once as properties. Null values are skipped.
            var values = validator.GetType().GetProperties(all).Where(p => p.Name != "Context" && p.GetIndexParameters().Length == 0)
                .Select(p => (p.Name, Value: p.GetValue(validator)))
                .Concat(validator.GetType().GetFields(all).Where(f => !f.Name.Contains('<')).Select(f => (f.Name, Value: f.GetValue(validator))))
                .Where(v => v.Value != null);
            // A BusinessInfo value is shown by its form id.
            return string.Concat(values.Select(v => " " + v.Name + "=" + (v.Value is BusinessInfo b ? b.GetForm().Id : Host.Format(v.Value))));
        }
    }
}
