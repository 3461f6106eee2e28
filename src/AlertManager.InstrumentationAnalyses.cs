/*
 * Turns deviceless instrumentation samples into collections, analyses, alerts and synthetic
 * scores, and submits custom alerts that client applications request. PerformAnalyses walks the
 * samples in five-minute windows. For each window it gathers every sample's dependency profile and
 * fetches the synthetic records once. It then ingests collections, runs the analyses fed by them
 * and triggers alerts into one pending collection. Finally it rescores synthetics and submits that
 * collection. CheckAlertResolutions runs after each alert trigger and can re-add an alert at
 * resolution severity by comparing the collection matched to its alert parameters against those
 * parameters' limits.
 */
using System.Diagnostics;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.Common.BaseManager;
using Torritix.TechHub.Analytics.Common.Emitters;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Exceptions.Analytics;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Sdk.Metadata;


namespace Torritix.TechHub.Analytics.AlertManager
{
    [DtpPlugin("{9db632b8-6544-4bff-bc05-786db0b30f8f}", Name, Description)]
    [DtpPublisher]
    [PublishedInterface(typeof(IAlertManager))]
    public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager, IInitializationNotificationSupport
    {
        /// <summary>
        /// Handles only alerts whose datatype has configured alert parameters, and only those whose
        /// collection parameters can be found. It may re-add such an alert with Severity.Resolution
        /// depending on that collection's low and high values and timestamps. It reads and appends
        /// to the same collection it is given, so it is useful only after TriggerAlerts has filled
        /// it; every other alert is left untouched.
        /// </summary>
        private async Task CheckAlertResolutions(IAlertsDatatypeCollection alerts)
        {
            // For any alerts that involve instrumentation data, check to see if the collection after their timestamp has them resolved
            var alertsWithParameters = alerts.Items
                .Select(x => new
                {
                    cs = MetadataProvider.GetConfigurationServices<IAlertConfigurationServices>(x.Item1.AlertId.DatatypeId),
                    alert = x.Item1
                })
                .Where(x => x.cs?.AlertParameters != null)
                // an alert resolved on an earlier pass is in the collection already
                .Where(x => (x.alert as IAlertItem)?.Severity != Severity.Resolution)
                .Select(x => new
                {
                    alert = x.alert,
                    services = x.cs!,
                    parameters = (AlertParameters)x.cs!.AlertParameters!
                });

            // Filled completely before any alert is changed, so the lazy alertsWithParameters query has
            // finished reading alerts.Items before AddItem appends to that collection.
            List<(CollectionInfo collParams, IAlertParameters parameters, IAlertDatatypeItem alert)> collectionAlerts = new List<(CollectionInfo collParams, IAlertParameters parameters, IAlertDatatypeItem alert)>();

            foreach (var item in alertsWithParameters)
            {
                // The collection id is derived from the alert parameters through
                // GetHashAsUkConfigId, not from the alert item.
                var collectionId = ((AlertParameters)item.services.AlertParameters!).GetHashAsUkConfigId();
                // Collections are always looked up under the datatype this manager's contribution
                // accepts, whatever the alert's own datatype is.
                var collectionParams = await CollectionManager.GetParameters((DatatypeId)ConfigurationManager.Contribution.DatatypeAccepted!, collectionId);
                // With no collection parameters for that id there is nothing to compare against,
                // so the alert keeps its severity.
                if (collectionParams == null)
                    continue;

                collectionAlerts.Add((collectionParams, item.parameters, item.alert));
            }

            foreach (var collectionAlert in collectionAlerts)
            {
                // Prefers the sample whose CollectionId matches the latest collection, since it
                // carries the LowValue and HighValue compared below; if no sample matches, the
                // latest collection record itself is used.
                var latestCollectionWithMatchingParametersBefore =
                    collectionAlert.collParams.Samples.FirstOrDefault(s => s.CollectionId == collectionAlert.collParams.LatestCollection!.CollectionId) ??
                    collectionAlert.collParams.LatestCollection;

                var collectionStartTimestamp = collectionAlert.collParams.LatestCollection!.Timestamp;
                // Groups every alert in the collection by AlertId, takes each group's newest
                // Timestamp and then the newest of those, giving the latest timestamp across the
                // whole collection in UTC. The query runs again on each pass, so it also sees
                // alerts re-added by earlier passes.
                var alertTimestamp = (await alerts.Items.ToAsyncEnumerable()
                    .GroupBy(x => x.Item1.AlertId)
                    .MaxAwaitAsync(async x => await x.MaxAsync(y => y.Item1.Timestamp)))
                    .UtcDateTime;

                if (alertTimestamp >= collectionStartTimestamp || 
                    latestCollectionWithMatchingParametersBefore.LowValue < collectionAlert.parameters.LowValue.Value || latestCollectionWithMatchingParametersBefore.HighValue > collectionAlert.parameters.HighValue.Value)
                {
                    // this are not resolving
                    continue;
                }

                // convert to a resolution with zero Severity
                var item = collectionAlert.alert as IAlertItem;
                // The alert object is changed in place through IAlertItem; if it does not
                // implement IAlertItem the as-cast yields null and this call throws
                // NullReferenceException.
                item!.UpdateSeverity(Severity.Resolution);
                // The same alert, now at resolution severity, goes back into the collection that
                // will be submitted.
                await alerts.AddItem(collectionAlert.alert);
            }
        }

        /// <summary>
        /// Returns the NoItemException status for an empty request list. Otherwise it hands the
        /// requests to AlerterManager.GetCustomAlerts and submits each alert collection returned,
        /// one after another.
        /// </summary>
        public async Task<IStatus> SubmitCustomAlerts(IEnumerable<CustomAlertRequest> alertRequests)
        {
            if (!alertRequests.Any())
                return new NoItemException().GetStatus();

            // Example: requests from apps A, A and B become A → [p1, p2] and B → [p3], keeping
            // each app's request order.
            var alertsDictionary = alertRequests
                .GroupBy(x => x.ClientAppId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Parameters).ToList());

            var alerts = await AlerterManager.GetCustomAlerts(alertsDictionary);
            foreach (var alert in alerts)
            {
                // Each submission is awaited before the next, so an exception from one submission
                // stops the rest.
                await SubmitOneItem(alert); 
            }

            // The returned status is built from null and does not depend on the individual
            // submissions.
            return PluginExtensions.GetValueStatus(null);
        }

        public Task<IStatus> SubmitCustomEmail(List<CustomAlertRequest> alertRequests)
        {
            return Task.FromResult((IStatus)PluginExtensions.GetValueStatus(StatusType.Success));
        }

        /// <summary>
        /// Considers only CurrentDependencyInfo entries whose source device type is Unknown. Each
        /// five-minute window builds its own profiles, collections, analyses and pending alert
        /// collection, and none of these dictionaries carry over to the next window.
        /// </summary>
        protected override async Task PerformAnalyses()
        {
            // We're going to analyze instrumentation data.
            // The way this works is that we want to index the instrumentation samples by all the possible alert parameters that they correlate to.
            // Then we'll use that to get the list of alert parameters that apply to the sample and dispatch calls to the appropriate alerters/emitters for analyses
            // That allows us to only access metadata once per alert parameter, and not once per sample

            var devicelessSamples = CurrentDependencyInfo.Where(x => x.Source?.DeviceType == DeviceType.Unknown).ToList();

            // No deviceless samples means no window, no alerts and no synthetic scoring.
            if (!devicelessSamples.Any())
                return;

            // We need to control how long we're taking, so only process 5 minutes of data at a time
            var dt = devicelessSamples.Min(x => x.Source!.Timestamp);
            // Windows are half-open, [dt, dt + 5 minutes). Example: samples at 10:00, 10:03 and
            // 10:07 give window 10:00–10:05 with two samples and 10:05–10:10 with one; dt then
            // becomes 10:10, past the 10:07 maximum, and the loop ends.
            while (dt <= devicelessSamples.Max(x => x.Source!.Timestamp))
            {
                var dtEnd = dt.AddMinutes(5);

                // Keyed by the sample's Source, so two dependency infos with an equal Source make
                // ToDictionary throw ArgumentException.
                var currentSamples = devicelessSamples
                    .Where(x => x.Source!.Timestamp >= dt && x.Source!.Timestamp < dtEnd)
                    .ToDictionary(x => x.Source!, x => x);

                if (currentSamples.Any())
                {

                    // This is going to be a list of dependency lookups to run, each containing a list of the entire relevant profile of a given piece of instrumentation
                    var instrumentationProfiles = new List<List<DependencySample>>();
                    foreach (var sampleKvp in currentSamples)
                    {
                        var sample = sampleKvp.Key;
                        var dependencyInfo = sampleKvp.Value;

                        // Only collection samples contribute a profile; other deviceless samples
                        // in the window play no further part. Each profile entry is rebuilt as a
                        // DependencySample carrying that dependency's DatatypeCount, Source and
                        // RetrievalOptions.
                        if (sample is ICollectionDatatypeItem)
                            instrumentationProfiles.Add(dependencyInfo.Profile.Select(d => new DependencySample(d.Source!.DatatypeCount, d.Source, (RetrievalOptions)d.RetrievalOptions)).ToList());
                    }

                    // flatten all profiles into one enumerable, so it can be de-duped
                    Dictionary<(Type ItemType, DatatypeId Datatype), List<DependencySample>> dependencies = instrumentationProfiles.SelectMany(x => x)
                        .GroupBy(x => (x.Source.GetType(), x.Source.DatatypeId))
                        .ToDictionary(x => x.Key, x => x.ToList());

                    // get the templates
                    Dictionary<(Type ItemType, DatatypeId Datatype), List<DependencySample>> templates = new Dictionary<(Type ItemType, DatatypeId Datatype), List<DependencySample>>();
                    // Dependencies are grouped by runtime type and DatatypeId, so one datatype
                    // with two item classes yields two keys. For each collection key, the first
                    // profile containing it is recorded as its template.
                    foreach (var dependencyType in dependencies.Keys.Where(d => d.ItemType.IsAssignableTo(typeof(ICollectionDatatypeItem))))
                    {
                        var template = instrumentationProfiles.FirstOrDefault(p => p.Any(p => p.Source.DatatypeId == dependencyType.Datatype && p.Source.GetType() == dependencyType.ItemType));

                        if (template == null)
                            throw new AnalysisFailureException("There are no profiles with a collection");

                        templates.Add(dependencyType, template);
                    }

                    // dictionary of parameters to collections
                    Dictionary<DatatypeId, Dictionary<Type, Dictionary<RetrievalScope, List<ICollectionDatatypeItem>>>> collections = new Dictionary<DatatypeId, Dictionary<Type, Dictionary<RetrievalScope, List<ICollectionDatatypeItem>>>>();

                    // dictionary of parameters to analyses
                    Dictionary<DatatypeId, Dictionary<Type, Dictionary<RetrievalScope, List<IAnalysisDatatypeItem>>>> analyses = new Dictionary<DatatypeId, Dictionary<Type, Dictionary<RetrievalScope, List<IAnalysisDatatypeItem>>>>();

                    // dictionary of latest synthetic records by parameters
                    Dictionary<DatatypeId, Dictionary<Type, Dictionary<RetrievalScope, IDatatypeItem>>> syntheticParameters = new Dictionary<DatatypeId, Dictionary<Type, Dictionary<RetrievalScope, IDatatypeItem>>>();

                    // Get every synthetic datatype's retrieval profile into syntheticSamples
                    var syntheticTypes = dependencies.Keys
                        .Where(d => d.ItemType.IsAssignableTo(typeof(ISyntheticDatatypeItem)));

                    // Each synthetic type in the window has its records fetched once per scope and
                    // kept in syntheticParameters, so the analysis and scoring steps below read
                    // them from that store.
                    foreach (var syntheticType in syntheticTypes)
                    {
                        var profile = instrumentationProfiles.FirstOrDefault(p => p.Any(x => x.Source.GetType() == syntheticType.ItemType && x.Source.DatatypeId == syntheticType.Datatype));
                        if (profile != null)
                        {
                            // The first matching sample in the profile supplies the timestamp used
                            // for the date-based lookups below.
                            var sample = profile.First(x => x.Source.GetType() == syntheticType.ItemType && x.Source.DatatypeId == syntheticType.Datatype);

                            // synthetic items have set retrieval profiles already
                            Dictionary<RetrievalOptions, RetrievalScope> options = new Dictionary<RetrievalOptions, RetrievalScope>()
                            {
                                { RetrievalOptions.Latest, RetrievalScope.Latest },
                                { RetrievalOptions.EarliestToLatest, RetrievalScope.EarliestToLatest}
                                // Naturally, we can't support earliest if historical analysis is off
                            };

                            // Earliest is offered only when ProcessHistoricalAnalysis is on; with
                            // it off the store never holds an Earliest record and scoring adds no
                            // Earliest input.
                            if (ProcessHistoricalAnalysis)
                            {
                                options.Add(RetrievalOptions.Earliest, RetrievalScope.Earliest);
                            }

                            var store = new Dictionary<Type, Dictionary<RetrievalScope, IDatatypeItem>>();
                            // Keyed only by DatatypeId and given exactly one type entry, which is
                            // why later loops read parameters.Value.First(). A second synthetic
                            // type with the same DatatypeId replaces this store.
                            syntheticParameters[syntheticType.Datatype] = store;

                            store[sample.Source.GetType()] = new Dictionary<RetrievalScope, IDatatypeItem>();

                            var parameters = options
                                .Select(x => x.Value);

                            var earliestToLatestAvailable = await this.SyntheticManager.EarliestLatestAvailable(syntheticType.Datatype);

                            // to prevent issues when re-analyzing old instrumentation
                            if (parameters.Contains(RetrievalScope.Latest))
                            { 
                                // The lookup uses the date part of the sample's Timestamp, not the
                                // current date.
                                store[sample.Source.GetType()][RetrievalScope.Latest] = await this.SyntheticManager.DetermineLatest(syntheticType.Datatype, DateOnly.FromDateTime(sample.Source.Timestamp));
                            }

                            if (ProcessHistoricalAnalysis && parameters.Contains(RetrievalScope.Earliest))
                            {
                                store[sample.Source.GetType()][RetrievalScope.Earliest] = await this.SyntheticManager.Earliest(syntheticType.Datatype);
                            }

                            if (parameters.Contains(RetrievalScope.EarliestToLatest))
                            {
                                // Also keyed by the sample's date, like the Latest lookup.
                                store[sample.Source.GetType()][RetrievalScope.EarliestToLatest] = await this.SyntheticManager.EarliestToLatest(syntheticType.Datatype, date: DateOnly.FromDateTime(sample.Source.Timestamp));
                            }
                        }
                    }

                    // Initialize collections and analyses
                    foreach (var dependencyType in dependencies.Keys)
                    {
                        // Collections only have four possible:
                        var parameterCollections = new Dictionary<RetrievalScope, List<ICollectionDatatypeItem>>()
                        {
                            { RetrievalScope.Latest, new List<ICollectionDatatypeItem>() },
                            { RetrievalScope.EarliestToLatest, new List<ICollectionDatatypeItem>() }
                        };

                        // Earliest and All lists exist only with historical analysis on, so a
                        // collection ingested under either scope otherwise has no list to go into.
                        if (ProcessHistoricalAnalysis)
                        {
                            parameterCollections[RetrievalScope.Earliest] = new List<ICollectionDatatypeItem>();
                            parameterCollections[RetrievalScope.All] = new List<ICollectionDatatypeItem>();
                        }

                        // Every dependency key gets scope lists, not only collections. Each
                        // assignment replaces the datatype's inner dictionary, so for a given
                        // DatatypeId only the last item type seen keeps an entry.
                        collections[dependencyType.Datatype] = new Dictionary<Type, Dictionary<RetrievalScope, List<ICollectionDatatypeItem>>>();
                        collections[dependencyType.Datatype][dependencyType.ItemType] = parameterCollections;
                    }

                    List<DependencySample> GetDependenciesNeedingAnalysis(List<DependencySample> dependencies)
                    {
                        // Synthetic and other sources are dropped, so a target holds only the
                        // collection and analysis steps produced here.
                        return dependencies.Where(s => s.Source is ICollectionDatatypeItem || s.Source is IAnalysisDatatypeItem).ToList();
                    }

                    // Profiles that DependencyEqualityComparer treats as equal collapse into one
                    // group whose key stands for all of them, so equivalent samples in one window
                    // are ingested and analyzed once. The query is lazy and is evaluated again by
                    // the Any check and by the foreach.
                    var analysisTargets = instrumentationProfiles.GroupBy(x => x, new DependencyEqualityComparer<DependencySample>()).
                        Select(g => GetDependenciesNeedingAnalysis(g.Key))
                        .Where(x => x.Any());

                    // One pending alert collection per window; TriggerAlerts and the resolution
                    // checks add to it, and it is submitted at the end of the window.
                    IAlertsDatatypeCollection awaitingSubmission = new AlertsDatatypeCollection();
                    // The analytics range spans all deviceless samples rather than this window
                    // alone, so every window's collection gets the same start and end.
                    awaitingSubmission.AnalyticsTimestampStart = devicelessSamples.Min(x => x.Source!.AnalyticsTimestampStart);
                    awaitingSubmission.AnalyticsTimestampEnd = devicelessSamples.Max(x => x.Source!.AnalyticsTimestampEnd);

                    // Generate collections (and analyses) from the incoming sample
                    if (analysisTargets.Any())
                    {
                        foreach (var target in analysisTargets)
                        {
                            // The first collection in the target is the one to ingest; a target
                            // made only of analyses is skipped.
                            var template = target.FirstOrDefault(d => d.Source is ICollectionDatatypeItem);

                            // This could happen for analysis, where we depend on data in the collection for the input into the analysis
                            if (template == null)
                                continue;

                            // This gets the sample corresponding to the incoming sample
                            // So we synthesize the sample with the LRN processing it
                            var batchSample = target.FirstOrDefault(d => d.Source.GetType() == template.Source.GetType() && d.Source.DatatypeId == template.Source.DatatypeId);

                            if (batchSample == null)
                                continue;

                            if (template.Source is ICollectionDatatypeItem coll)
                            {
                                // This synthesizes the collection with the incoming sample
                                var (synth, scope, _) = await this.CollectionManager.IngestNew(coll, batchSample.Source);
                                // IngestNew returns the synthesized collection and the scope it
                                // belongs under. That scope must be one of the lists created
                                // above, or this indexer throws KeyNotFoundException.
                                collections[template.Source.DatatypeId][coll.GetType()][scope].Add(synth);

                                // This is required because we need to create a new template per distinct parameter set for analysis
                                // Otherwise we corrupt the source data being passed in, which could have downstream impacts
                                // This is only the case if the parameters that sample generates are different from it's original parameters
                                // Synthetic datatypes and other sorts of datatypes don't do this (but we still need to perform the step)
                                var analysisInput = target;
                                // For a real scope, the analysis input is a fresh list in which
                                // every retrieval is set to that scope with a count of 1, and its
                                // collection entry points at synth. With invalidRetrievalScope the
                                // unchanged target is analyzed.
                                if (scope != invalidRetrievalScope)
                                {
                                    analysisInput = target.Select(d => new DependencySample(d.Source, new DatatypeRetrieval((RetrievalOptions)scope, 1))).ToList();
                                    var result = analysisInput.First(s => s.Source is ICollectionDatatypeItem);
                                    result.Source = synth;
                                }

                                // Only analyses whose SourceCollection is exactly the template's
                                // runtime type run here; analyses built on other collections in
                                // the same target are not run from this template.
                                var requiredAnalyses = target
                                    .Where(x => x.Source.GetType() != template.Source.GetType())
                                    .Where(x => x.Source is IAnalysisDatatypeItem i && i.SourceCollection == template.Source.GetType());

                                if (requiredAnalyses.Any())
                                {
                                    foreach (var analysis in requiredAnalyses)
                                    {
                                        // These checks create the datatype, type and scope levels
                                        // on first use, so results from several targets accumulate
                                        // in one list.
                                        if (!analyses.ContainsKey(analysis.Source.DatatypeId))
                                            analyses.Add(analysis.Source.DatatypeId, new Dictionary<Type, Dictionary<RetrievalScope, List<IAnalysisDatatypeItem>>>());

                                        if (!analyses[analysis.Source.DatatypeId].ContainsKey(analysis.Source.GetType()))
                                            analyses[analysis.Source.DatatypeId].Add(analysis.Source.GetType(), new Dictionary<RetrievalScope, List<IAnalysisDatatypeItem>>());

                                        // The analysis's own RetrievalOptions picks the list it is
                                        // stored under, not the scope IngestNew returned.
                                        var retrievalOptions = ((RetrievalOptions)analysis.RetrievalOptions);

                                        var nodeParams = analyses[analysis.Source.DatatypeId][analysis.Source.GetType()];
                                        if (!nodeParams.ContainsKey(retrievalOptions.AsRetrievalScope()))
                                            nodeParams.Add(retrievalOptions.AsRetrievalScope(), new List<IAnalysisDatatypeItem>());

                                        // Each analysis runs separately on analysisInput, and only
                                        // the first output of exactly the analysis type is kept.
                                        // First throws InvalidOperationException when AnalyzeData
                                        // returns none of that type.
                                        var exec = await AnalysisExecutionManager.AnalyzeData(analysisInput, analysis.Source.GetType(), AnalysisExecutionManager.TypeForAnalysisInput);
                                        nodeParams[retrievalOptions.AsRetrievalScope()].Add((IAnalysisDatatypeItem)exec.First(x => x.Source.GetType() == analysis.Source.GetType()).Source);
                                    }
                                }
                            }
                        }
                    }

                    // This dictionary stores things by the destination of the synthetic analysis
                    // So if you're doing analysis on a synthetic, then hopefully you're not doing analysis on other stuff that isn't synthetic
                    // We don't support that, mostly because I don't understand why you would do that
                    // If you need that, you will have to make wrapping synthetics that do the work of aggregating the synthetic outputs before doing further analysis

                    var syntheticOutputAnalyses = new Dictionary<DatatypeId, Dictionary<Type, Dictionary<RetrievalScope, List<IAnalysisDatatypeItem>>>>();
                    // For each synthetic datatype, finds every profile containing the synthetic
                    // sample and runs that profile's analyses with the synthetic as their only
                    // input. Results are stored under each analysis's own datatype and type, apart
                    // from analyses.
                    foreach (var parameters in syntheticParameters)
                    {
                        var analysesTargets = instrumentationProfiles.Where(package => package.Any(x => x.Source.GetType() == parameters.Value.First().Key && x.Source.DatatypeId == parameters.Key));
                        foreach (var analysisTarget in analysesTargets)
                        {
                            var target = analysisTarget.First(x => x.Source.GetType() == parameters.Value.First().Key && x.Source.DatatypeId == parameters.Key);
                            List<DependencySample>? analysisTargetToExecute = null;
                            // Only a Latest retrieval builds an input; any other retrieval option
                            // leaves analysisTargetToExecute null and the profile is skipped.
                            if (target.RetrievalOptions == (int)RetrievalOptions.Latest)
                            {
                                // only one that makes sense for a synthetic output since we don't know the order of ingestion
                                analysisTargetToExecute = new List<DependencySample>()
                                {
                                    new DependencySample(target.Source, new DatatypeRetrieval((RetrievalOptions)target.RetrievalOptions, 1))
                                };
                            }

                            if (analysisTargetToExecute == null)
                                continue;

                            // Excludes the synthetic sample itself and keeps the profile's
                            // analysis steps.
                            var targetAnalyses = analysisTarget.Where(x => x != target && x.Source is IAnalysisDatatypeItem);
                            foreach (var analysis in targetAnalyses)
                            {
                                if (!syntheticOutputAnalyses.ContainsKey(analysis.Source.DatatypeId))
                                    syntheticOutputAnalyses.Add(analysis.Source.DatatypeId, new Dictionary<Type, Dictionary<RetrievalScope, List<IAnalysisDatatypeItem>>>());

                                if (!syntheticOutputAnalyses[analysis.Source.DatatypeId].ContainsKey(analysis.Source.GetType()))
                                    syntheticOutputAnalyses[analysis.Source.DatatypeId].Add(analysis.Source.GetType(), new Dictionary<RetrievalScope, List<IAnalysisDatatypeItem>>());

                                var retrievalOptions = ((RetrievalOptions)analysis.RetrievalOptions);

                                var nodeParams = syntheticOutputAnalyses[analysis.Source.DatatypeId][analysis.Source.GetType()];
                                if (!nodeParams.ContainsKey(retrievalOptions.AsRetrievalScope()))
                                    nodeParams.Add(retrievalOptions.AsRetrievalScope(), new List<IAnalysisDatatypeItem>());

                                // The analysis receives the single synthetic sample, not the rest
                                // of the profile.
                                var exec = await AnalysisExecutionManager.AnalyzeData(analysisTargetToExecute, analysis.Source.GetType(), AnalysisExecutionManager.TypeForAnalysisInput);
                                nodeParams[retrievalOptions.AsRetrievalScope()].Add((IAnalysisDatatypeItem)exec.First(x => x.Source.GetType() == analysis.Source.GetType()).Source);
                            }
                        }
                    }

                    // At this point all analyses are available
                    foreach (var dependencyType in dependencies.Keys)
                    {
                        // check if there's data to run next, if not skip
                        var res = dependencies.FirstOrDefault(x => x.Key == dependencyType);
                        // Every dependency key is visited; keys with no collection or analysis
                        // sample, such as synthetic-only keys, are skipped.
                        DependencySample? dependencyNeedingScoring = null;
                        if (res.Value != null)
                        {
                            dependencyNeedingScoring = res.Value.FirstOrDefault(v => v.Source is IAnalysisDatatypeItem || v.Source is ICollectionDatatypeItem);
                        }

                        if (dependencyNeedingScoring == null)
                            continue;

                        // Alert off of the output (analysis or collection)
                        if (typeof(IAnalysisDatatypeItem).IsAssignableFrom(dependencyType.ItemType))
                        {
                            // Analysis keys alert on locally run analyses first. Synthetic-derived
                            // results are used only when none exist for this datatype and type, so
                            // the same key never alerts on both.
                            if (analyses.ContainsKey(dependencyType.Datatype) &&
                                analyses[dependencyType.Datatype].ContainsKey(dependencyType.ItemType))
                            {
                                await AlerterManager.TriggerAlerts(analyses[dependencyType.Datatype][dependencyType.ItemType], awaitingSubmission);
                            }
                            else if (syntheticOutputAnalyses.ContainsKey(dependencyType.Datatype) &&
                        syntheticOutputAnalyses[dependencyType.Datatype].ContainsKey(dependencyType.ItemType))
                            {
                                await AlerterManager.TriggerAlerts(syntheticOutputAnalyses[dependencyType.Datatype][dependencyType.ItemType], awaitingSubmission);
                            }
                        }
                        else
                        {
                            // Collection keys alert on every scope list created for them,
                            // including lists that stayed empty.
                            if (collections.ContainsKey(dependencyType.Datatype) &&
                                collections[dependencyType.Datatype].ContainsKey(dependencyType.ItemType))
                            {
                                await AlerterManager.TriggerAlerts(collections[dependencyType.Datatype][dependencyType.ItemType], awaitingSubmission);
                            }
                            else if (syntheticOutputAnalyses.ContainsKey(dependencyType.Datatype) &&
                        syntheticOutputAnalyses[dependencyType.Datatype].ContainsKey(dependencyType.ItemType))
                            {
                                // This seems weird, but in the case that the alerter can act on the incoming type itself it is possible that you want to alert on that incoming data, even if it is just for scoring the output of a collection
                                await AlerterManager.TriggerAlerts(syntheticOutputAnalyses[dependencyType.Datatype][dependencyType.ItemType], awaitingSubmission);
                            }
                        }

                        // Runs after each key's alerts, so the whole pending collection is checked
                        // again every pass, including alerts added in earlier passes; those resolved
                        // already are passed over.
                        await CheckAlertResolutions(awaitingSubmission);
                    }

                    // At this point all alerts are awaiting submission, so it's time to score any synthetics
                    foreach (var parameters in syntheticParameters)
                    {
                        (Type, Dictionary<RetrievalScope, IDatatypeItem>) item = (parameters.Value.First().Key, parameters.Value.First().Value);
                        // The emitter is chosen by synthetic datatype and its single stored type;
                        // without one, the inputs below are built and then dropped.
                        var emitter = AlerterManager.GetEmitter(parameters.Key, item.Item1);
                        // For each scope the synthetic store holds, the input prefers
                        // synthetic-output analyses and falls back to locally run analyses of the
                        // same datatype and type. A scope with neither source is left out.
                        var input = new Dictionary<RetrievalScope, SampleData>();

                        if (item.Item2.ContainsKey(RetrievalScope.Latest))
                        {
                            if (syntheticOutputAnalyses.ContainsKey(parameters.Key) &&
                                syntheticOutputAnalyses[parameters.Key].ContainsKey(item.Item1) &&
                                syntheticOutputAnalyses[parameters.Key][item.Item1].ContainsKey(RetrievalScope.Latest))
                            {
                                input.Add(RetrievalScope.Latest, new SampleData(syntheticOutputAnalyses[parameters.Key][item.Item1][RetrievalScope.Latest]));
                            }
                            else if (analyses.ContainsKey(parameters.Key) &&
                                analyses[parameters.Key][item.Item1].ContainsKey(RetrievalScope.Latest))
                            {
                                input.Add(RetrievalScope.Latest, new SampleData(analyses[parameters.Key][item.Item1][RetrievalScope.Latest]));
                            }
                        }

                        if (item.Item2.ContainsKey(RetrievalScope.Earliest))
                        {
                            if (syntheticOutputAnalyses.ContainsKey(parameters.Key) &&
                                syntheticOutputAnalyses[parameters.Key].ContainsKey(item.Item1) &&
                                syntheticOutputAnalyses[parameters.Key][item.Item1].ContainsKey(RetrievalScope.Earliest))
                            {
                                input.Add(RetrievalScope.Earliest, new SampleData(syntheticOutputAnalyses[parameters.Key][item.Item1][RetrievalScope.Earliest]));
                            }
                            else if (analyses.ContainsKey(parameters.Key) &&
                                analyses[parameters.Key][item.Item1].ContainsKey(RetrievalScope.Earliest))
                            {
                                input.Add(RetrievalScope.Earliest, new SampleData(analyses[parameters.Key][item.Item1][RetrievalScope.Earliest]));
                            }
                        }


                        if (item.Item2.ContainsKey(RetrievalScope.EarliestToLatest))
                        {
                            if (syntheticOutputAnalyses.ContainsKey(parameters.Key) &&
                                syntheticOutputAnalyses[parameters.Key].ContainsKey(item.Item1) &&
                                syntheticOutputAnalyses[parameters.Key][item.Item1].ContainsKey(RetrievalScope.EarliestToLatest))
                            {
                                input.Add(RetrievalScope.EarliestToLatest, new SampleData(syntheticOutputAnalyses[parameters.Key][item.Item1][RetrievalScope.EarliestToLatest]));
                            }
                            else if (analyses.ContainsKey(parameters.Key) &&
                                analyses[parameters.Key][item.Item1].ContainsKey(RetrievalScope.EarliestToLatest))
                            {
                                input.Add(RetrievalScope.EarliestToLatest, new SampleData(analyses[parameters.Key][item.Item1][RetrievalScope.EarliestToLatest]));
                            }
                        }

                        if (emitter != null)
                        {
                            var updatedScore = await emitter.Score(input);

                            // Only the Latest record takes the new score, whichever scopes were
                            // supplied. It exists whenever a store exists because Latest is always
                            // among the options. The score is set before the record is handed to
                            // IngestNewOrUpdate.
                            item.Item2[RetrievalScope.Latest].UpdateScore(updatedScore.Score);
                            SyntheticManager.IngestNewOrUpdate(item.Item2[RetrievalScope.Latest]);
                        }
                    }

                    // A window that raised no alerts submits nothing.
                    if (awaitingSubmission.Items.Any())
                    {
                        Trace.WriteLine($"Submitting {awaitingSubmission.Items.Count()} alerts");
                        // The window's alerts, including resolutions, go out in one call.
                        await base.SubmitOneItem(awaitingSubmission);
                    }
                }

                // Advances even when the window was empty, so the loop ends once dt passes the
                // newest sample.
                dt = dtEnd;
            }
        }
    }
}
