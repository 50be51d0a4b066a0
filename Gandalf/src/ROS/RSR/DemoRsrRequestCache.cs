/*
 * Request cache for demo use, kept under its own JSON file name. Load takes what the base cache
 * loads, or an empty collection when that is null. If the collection has no items, it seeds one
 * sample request in the sent state. The constructor calls Save once the base constructor has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Cloud;
using Gandalf.ROS.Common;

namespace Gandalf.ROS.RSR
{
    public class DemoRsrRequestCache : RsrRequestCache
    {
        private const string LocalDataFileName = "DemoRsrRequestItemCache.json";

        public DemoRsrRequestCache() : base(LocalDataFileName)
        {
            Save();
        }

        protected override ObservableCollection<RsrFlow> Load()
        {
            ObservableCollection<RsrFlow> result = base.Load() ?? new ObservableCollection<RsrFlow>();
            // Seeding happens only when nothing was loaded, so items already in the file are kept
            // and the sample is not added twice.
            if (result.Count < 1)
            {
                AddDemoItems(result);
            }
            return result;
        }

        private void AddDemoItems(ObservableCollection<RsrFlow> result)
        {
            // Each seeded item gets a fresh Guid and the current time, so it differs between runs
            // that start from an empty cache.
            result.Add(new RsrFlow()
            {
                CreatedDate = DateTimeOffset.Now,
                EarSide = RsrEarside.Both,
                FlowState = RsrFlowState.Sent,
                Id = Guid.NewGuid(),
                PreflightResult = RSRPreflightResult.None,
                ProblemDefinition = RsrProblemDefinition.Muffled,
                ProgramIndeces = new List<int>() { 1, 2, 3 },
                Response = new RSRResponseInfo()
                {
                    AutoReplyMessage = "",
                },
                Severity = Severity.Annoying,
                Title = Resources.Strings.ROSNewRSRDefineProblemStepOneChoiceLabelMuffled,
                WhenDefinition = RsrWhenDefinition.EnvironmentSmallGroupOfPeople
            });
        }
    }
}
