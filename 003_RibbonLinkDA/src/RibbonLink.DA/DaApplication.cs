using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using DesignAutomationFramework;
using RibbonLink.Apply;
using RibbonLink.Core.DesignAutomation;
using RibbonLink.Core.Storage;
using RibbonLink.Identity;
using RibbonLink.Storage;

namespace RibbonLink.DA
{
    /// <summary>
    /// The engine-side application: each work item raises the ready event once, in the work item's
    /// folder, and <see cref="DaApplyModel"/> does the work.
    /// </summary>
    public sealed class DaApplication : IExternalDBApplication
    {
        public ExternalDBApplicationResult OnStartup(ControlledApplication application)
        {
            DesignAutomationBridge.DesignAutomationReadyEvent += OnReady;
            return ExternalDBApplicationResult.Succeeded;
        }

        public ExternalDBApplicationResult OnShutdown(ControlledApplication application)
        {
            DesignAutomationBridge.DesignAutomationReadyEvent -= OnReady;
            return ExternalDBApplicationResult.Succeeded;
        }

        private static void OnReady(object sender, DesignAutomationReadyEventArgs e)
        {
            // The report says what went wrong; the work item fails only when it could not be written.
            e.Succeeded = DaApplyModel.Run(e.DesignAutomationData.RevitApp, Directory.GetCurrentDirectory()) != null;
        }
    }

    /// <summary>
    /// The work item: params.json and markups.jsonl in, the markups applied to the cloud model they
    /// name, the model saved or synced, report.json out.
    /// </summary>
    internal static class DaApplyModel
    {
        public static DaReport? Run(Application app, string folder)
        {
            var report = new DaReport { Revit = app.VersionBuild };
            try { Apply(app, folder, report); }
            catch (Exception e)
            {
                Log.Write("work item failed: " + e);
                report.AddError("the work item failed: " + e.Message);
            }

            try { DaFiles.WriteReport(folder, report); }
            catch (Exception e)
            {
                Log.Write("report not written: " + e);
                return null;
            }
            return report;
        }

        private static void Apply(Application app, string folder, DaReport report)
        {
            var inputs = DaFiles.Read(folder);
            if (!inputs.IsOk)
            {
                report.AddError(inputs.Problem);
                return;
            }

            var parameters = inputs.Params;
            Document doc;
            try
            {
                doc = app.OpenDocumentFile(ModelPathUtils.ConvertCloudGUIDsToCloudPath(
                    parameters.Region, parameters.Project, parameters.Model), new OpenOptions());
            }
            catch (Exception e)
            {
                report.Fail(inputs.Markups, $"the model {parameters.Home} could not be opened: {e.Message}");
                return;
            }

            var info = ModelReader.Read(doc);
            var record = MarkStore.Record(doc);
            var sheets = new Dictionary<string, ViewSheet>(StringComparer.Ordinal);
            foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
                sheets[sheet.UniqueId] = sheet;

            // The planner sees only the marks of the link being applied; another link's marks stay.
            var applying = record?.Link ?? inputs.Marks.Sheets.FirstOrDefault()?.Link;
            // Each sheet's are picked out once: the planner asks again for every mark.
            var ours = inputs.Marks.Sheets.Select(s => s.Sheet).Distinct().Where(sheets.ContainsKey).ToDictionary(uid => uid,
                uid => MarkStore.Table(doc, sheets[uid]).Marks.Values
                    .Where(m => string.Equals(m.Link, applying, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(m => m.Nm, StringComparer.Ordinal));
            var plan = DaPlanner.Plan(inputs.Marks, record?.Link, uid => ours.GetValueOrDefault(uid));
            foreach (var problem in plan.Problems) report.AddError(problem);
            report.Failed += plan.Refused + inputs.Marks.BadLines;
            if (plan.Link == null) return;

            // A model with no link of its own takes the markups under the link they were made for.
            var link = record ?? new LinkRecord(plan.Link, info.Home, new PublishLog());
            foreach (var sheetPlan in plan.Sheets)
            {
                var applier = new MarkApplier(new Target(doc, sheets[sheetPlan.Sheet], info, link));
                if (sheetPlan.Deletes.Count > 0) Count(report, applier.Delete(sheetPlan.Deletes), deleted: true);
                if (sheetPlan.Upserts.Count > 0) Count(report, applier.Upsert(sheetPlan.Upserts), deleted: false);
                report.Unchanged += sheetPlan.Unchanged;
                report.KeptNewer += sheetPlan.KeptNewer;
            }

            if (report.Applied + report.Deleted == 0) return;
            try
            {
                if (parameters.Sync && doc.IsWorkshared)
                {
                    doc.SynchronizeWithCentral(new TransactWithCentralOptions(),
                        new SynchronizeWithCentralOptions { Comment = parameters.Comment });
                    report.Synced = true;
                }
                else doc.SaveCloudModel();
            }
            catch (Exception e)
            {
                report.NotSaved("the model was not saved: " + e.Message);
            }
        }

        private static void Count(DaReport report, ApplyOutcome outcome, bool deleted)
        {
            if (deleted) report.Deleted += outcome.Ok.Count;
            else report.Applied += outcome.Ok.Count;
            foreach (var failure in outcome.Failed) report.Fail(1, failure.Nm + ": " + failure.Reason);
        }
    }
}
