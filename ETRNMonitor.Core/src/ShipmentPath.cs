/*
 * Groups a provider's documents into shipment chains and turns each chain into one journal row,
 * with a stage tree, a status caption, an unread flag and spreadsheet cells. ToListItems is the
 * main path: it indexes titles and event times, groups documents per provider in GroupProvider,
 * counts how many chains hold each document, and builds every row through ToJourney, which calls
 * BuildStages, ParentStatus and FillSheet. The public lookups (FindChain, ChainIdsContaining,
 * CoJourneyDocuments, JourneyIds) rerun the same grouping and ChainId rule, so their ids match the
 * rows. GroupProvider's passes share mutable chain lists and "used" sets, so their order decides
 * which chain each document lands in.
 */
using System.Globalization;
using ETRNMonitor.Core.OnPrem;

namespace ETRNMonitor.Core;

public static class ShipmentPath
{
    /// <summary>
    /// Single-document rule: a blank RelatedGroupId makes the document its own journey, keyed by
    /// its ExternalId. The overload that takes the full list groups everything first and uses this
    /// rule only as a fallback.
    /// </summary>
    public static string JourneyIdOf(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return string.IsNullOrWhiteSpace(document.RelatedGroupId) ? document.ExternalId : document.RelatedGroupId;
    }

    /// <summary>
    /// Short row labels. Any unknown kind falls back to the generic label, which ChainName and
    /// KindHeadline also rely on.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "forwarder_assignment" => "Поручение",
        "transport_order" => "Заказ",
        "forwarder_receipt" => "Расписка",
        "warehouse_receipt" => "Складская расписка",
        "consignment_note" => "ЭТрН",
        _ => "Документ"
    };

    /// <summary>
    /// For the first four codes the fixed caption always wins. For the remaining known codes and
    /// for unknown ones, the title's own non-blank stage name wins over the fallback. For example,
    /// "1110345" with a blank stage name gives "Стоимость (перевозчик)", unknown "999" with no
    /// stage name gives "Титул 999", and a null code gives "Доп. этап".
    /// </summary>
    public static string TitleCaption(string? knd, string? stageName) => knd switch
    {
        "1110339" => "Погрузка",
        "1110340" => "Получение груза",
        "1110341" => "Приёмка груза",
        "1110342" => "Выдача груза",
        "1110343" => FirstNonEmpty(stageName, "Переадресовка"),
        "1110344" => FirstNonEmpty(stageName, "Замена водителя / ТС"),
        "1110345" => FirstNonEmpty(stageName, "Стоимость (перевозчик)"),
        "1110346" => FirstNonEmpty(stageName, "Стоимость (отправитель)"),
        _ => FirstNonEmpty(stageName, string.IsNullOrWhiteSpace(knd) ? "Доп. этап" : $"Титул {knd}")
    };

    /// <summary>
    /// Both cost codes share one icon. Null and unknown codes get the plain document icon;
    /// ParentStatus passes null here when the working e-waybill has no titles.
    /// </summary>
    public static string TitleIcon(string? knd) => knd switch
    {
        "1110339" => "⬆️",
        "1110340" => "🚚️",
        "1110341" => "📦️",
        "1110342" => "✔️",
        "1110343" => "↩️",
        "1110344" => "🔄️",
        "1110345" or "1110346" => "₽",
        _ => "📄️"
    };

    /// <summary>
    /// Titles are indexed once by (connection, external id), so each chain looks them up by key.
    /// Events are reduced twice: the latest time per document feeds unread checks and stage times,
    /// and the earliest feeds sheet dates. Rows come back newest first by their chain's maximum
    /// UpdatedAt.
    /// </summary>
    public static IReadOnlyList<DocumentListItemDto> ToListItems(
        IReadOnlyList<Document> documents,
        IReadOnlyList<Title> titles,
        IReadOnlyList<EtrnEvent>? events = null,
        IReadOnlyDictionary<(Guid ConnectionId, string JourneyId), DateTimeOffset>? seenChains = null,
        string? licenseProfile = null)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(titles);

        // The grouping makes the keys unique, so ToDictionary cannot throw on duplicates.
        var titlesByDoc = titles.GroupBy(item => (item.ConnectionId, item.ExternalId))
            .ToDictionary(group => group.Key, group => (IReadOnlyList<Title>)group.ToArray());

        var eventTimes = LatestEventTimes(events);
        var earliestEvents = EarliestEventTimes(events);

        // Empty groups are dropped here, which keeps PickPrimary's members[0] fallback inside
        // ToJourney within range.
        var groups = GroupJourneys(documents).Select(group => group.ToArray()).Where(group => group.Length > 0).ToArray();
        // Membership is counted over the same groups that become rows. A document placed in two
        // chains gets a count of 2, which CountsTowardChain uses later.
        var counts = ChainMembership(groups);

        return groups
            .Select(group => ToJourney(group, titlesByDoc, eventTimes, earliestEvents, counts, seenChains))
            .OrderByDescending(item => item.UpdatedAt)
            .ToArray();
    }

    /// <summary>
    /// Keys use ProviderId rather than connection. When one document lands in several chains of its
    /// provider, the indexer assignment keeps the id of the last chain enumerated. Each id comes
    /// from PickPrimary, not from ChainId.
    /// </summary>
    public static IReadOnlyDictionary<(string ProviderId, string ExternalId), string> JourneyIds(
        IReadOnlyList<Document> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);

        var result = new Dictionary<(string, string), string>();
        foreach (var bucket in GroupJourneys(documents))
        {
            var id = JourneyIdOf(bucket);
            foreach (var document in bucket)
                result[(document.ProviderId, document.ExternalId)] = id;
        }

        return result;
    }

    /// <summary>
    /// The whole list is regrouped on every call. A document missing from `all` gets the
    /// single-document rule instead.
    /// </summary>
    public static string JourneyIdOf(Document document, IReadOnlyList<Document> all)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(all);

        return JourneyIds(all).TryGetValue((document.ProviderId, document.ExternalId), out var id)
            ? id
            : JourneyIdOf(document);
    }

    /// <summary>
    /// Finds the transport order that an e-waybill cites as its basis. A candidate must be on the
    /// same connection, have our party's INN equal to the waybill's (ordinal comparison), and carry
    /// a trimmed number equal to the trimmed orderNumber.
    /// </summary>
    public static Document? FindBasisOrder(Document waybill, string orderNumber, DateOnly? orderDate, IEnumerable<Document> documents)
    {
        ArgumentNullException.ThrowIfNull(waybill);
        ArgumentNullException.ThrowIfNull(documents);

        var number = orderNumber.Trim();
        // A blank order number returns null without scanning the documents.
        if (number.Length == 0)
            return null;

        var candidates = documents
            .Where(item => item.ConnectionId == waybill.ConnectionId
                && IsKind(item, "transport_order")
                && string.Equals(item.OurParty.Inn, waybill.OurParty.Inn, StringComparison.Ordinal)
                && string.Equals(item.Number?.Trim(), number, StringComparison.Ordinal))
            .ToArray();

        if (candidates.Length == 0)
            return null;

        // When a date is given, candidates with that date are preferred. If none match, only a
        // lone undated candidate is still accepted. For example, candidates dated the 1st and 2nd
        // with orderDate the 3rd give null, and a single undated candidate is kept.
        if (orderDate is { } date)
        {
            var byDate = candidates.Where(item => item.Date == date).ToArray();
            if (byDate.Length > 0) candidates = byDate;
            else if (candidates.Length != 1 || candidates[0].Date is not null) return null;
        }

        // Non-cancelled orders come before cancelled ones, then the most recently updated wins.
        return candidates
            .OrderBy(item => Document.IsCancellation(item) ? 1 : 0)
            .ThenByDescending(item => item.UpdatedAt)
            .First();
    }

    /// <summary>
    /// The chain id is the id of the lone e-waybill when the chain holds exactly one e-waybill and
    /// it is withdrawn. In every other case it is PickPrimary's id: the first order, else the
    /// newest e-waybill, else the first assignment, else the first member. ToJourney stores this
    /// id, and FindChain compares against it.
    /// </summary>
    public static string ChainId(IReadOnlyList<Document> members)
    {
        ArgumentNullException.ThrowIfNull(members);

        var etrns = members.Where(item => IsKind(item, "consignment_note")).ToArray();
        var exclusive = etrns.Where(item => !item.IsWithdrawn).ToArray();

        // With two withdrawn e-waybills this test fails, so the chain falls back to PickPrimary
        // and the newest of them.
        if (exclusive.Length == 0 && etrns.Length == 1)
            return etrns[0].ExternalId;

        var primary = PickPrimary(members);
        return primary.ExternalId;
    }

    /// <summary>
    /// Each bucket is first narrowed to the requested connection, and ChainId is computed on that
    /// narrowed set. The first bucket whose id matches is returned; no match gives null.
    /// </summary>
    public static IReadOnlyList<Document>? FindChain(
        IReadOnlyList<Document> documents,
        Guid connectionId,
        string journeyId)
    {
        ArgumentNullException.ThrowIfNull(documents);

        foreach (var bucket in GroupJourneys(documents))
        {
            var members = bucket.Where(item => item.ConnectionId == connectionId).ToArray();
            if (members.Length > 0 && string.Equals(ChainId(members), journeyId, StringComparison.Ordinal))
                return members;
        }

        return null;
    }

    /// <summary>
    /// A document can sit in several chains, for example an assignment shared by split order
    /// chains, so this returns every chain id that contains it. Ids follow grouping order and are
    /// not deduplicated.
    /// </summary>
    public static IReadOnlyList<string> ChainIdsContaining(
        IReadOnlyList<Document> documents,
        Document focus)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(focus);

        var ids = new List<string>();
        foreach (var bucket in GroupJourneys(documents))
        {
            var members = bucket.Where(item => item.ConnectionId == focus.ConnectionId).ToArray();
            if (members.Any(item => string.Equals(item.ExternalId, focus.ExternalId, StringComparison.Ordinal)))
                ids.Add(ChainId(members));
        }

        return ids;
    }

    /// <summary>
    /// A document missing from the map counts as exclusive; only a count above 1 makes it shared.
    /// </summary>
    public static bool IsExclusiveToChain(
        Document document,
        IReadOnlyDictionary<(Guid ConnectionId, string ExternalId), int> membership)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(membership);

        return !(membership.TryGetValue((document.ConnectionId, document.ExternalId), out var count) && count > 1);
    }

    public static IReadOnlyDictionary<(Guid ConnectionId, string ExternalId), int> ChainMembership(
        IReadOnlyList<Document> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);

        var groups = GroupJourneys(documents).Select(group => group.ToArray()).ToArray();
        return ChainMembership(groups);
    }

    /// <summary>
    /// Copies of the same (connection, external id) inside one chain are counted once, so each
    /// count equals the number of chains holding the document. For example, an assignment attached
    /// to two order chains maps to 2.
    /// </summary>
    private static IReadOnlyDictionary<(Guid ConnectionId, string ExternalId), int> ChainMembership(
        IReadOnlyList<IReadOnlyList<Document>> groups)
    {
        var counts = new Dictionary<(Guid, string), int>();
        foreach (var group in groups)
        {
            foreach (var document in group.GroupBy(document => (document.ConnectionId, document.ExternalId)).Select(grouped => grouped.First()))
            {
                var key = (document.ConnectionId, document.ExternalId);
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }

        return counts;
    }

    /// <summary>Все документы журнала, входящие в одну и ту же цепочку, что и переданный документ.</summary>
    /// <remarks>
    /// Если документ не связан ни с одной другой записью, возвращается только он сам.
    /// </remarks>
    public static IReadOnlyList<Document> CoJourneyDocuments(
        IReadOnlyList<Document> documents,
        Document focus)
    {
        // Every chain that contains the focus document is merged, so documents from sibling chains
        // come back together.
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(focus);

        var bucket = GroupJourneys(documents)
            .Where(group => group.Any(item => SameDocument(item, focus)))
            .ToArray();
        // The focus document may be absent, for example when it is not in the list or
        // CollapseCopies kept a copy from another connection. Only the focus document itself is
        // returned then.
        if (bucket.Length == 0)
            return new[] { focus };

        // Documents shared by several matched chains are kept once, by their first occurrence.
        return bucket
            .SelectMany(item => item)
            .GroupBy(item => (item.ConnectionId, item.ExternalId))
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Identity is the connection plus an ordinal ExternalId match, the same key used by the title
    /// and event dictionaries.
    /// </summary>
    private static bool SameDocument(Document left, Document right)
    {
        return left.ConnectionId == right.ConnectionId
               && string.Equals(left.ExternalId, right.ExternalId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds every row without seen-chain data, then prefers a row on the same connection whose
    /// representative or related objects include the id. If none matches, any connection is
    /// accepted, and null is returned only when no row contains the id.
    /// </summary>
    public static DocumentListItemDto? FindJourney(
        IReadOnlyList<Document> documents,
        IReadOnlyList<Title> titles,
        Guid connectionId,
        string? externalId,
        IReadOnlyList<EtrnEvent>? events = null,
        string? licenseProfile = null)
    {
        var items = ToListItems(documents, titles, events, licenseProfile: licenseProfile);
        return items.FirstOrDefault(item => item.ConnectionId == connectionId && ContainsDocument(item, externalId))
            ?? items.FirstOrDefault(item => ContainsDocument(item, externalId));
    }

    /// <summary>
    /// Matches the row's representative id or any related object, so a row can be found through
    /// documents that are not its representative.
    /// </summary>
    private static bool ContainsDocument(DocumentListItemDto item, string? externalId)
    {
        return string.Equals(item.ExternalId, externalId, StringComparison.Ordinal)
            || item.RelatedObjects.Any(related => string.Equals(related.ExternalId, externalId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Copies with the same ExternalId from different connections collapse to the newest UpdatedAt,
    /// with ties broken by the smaller ConnectionId in Guid order. After this step GroupProvider
    /// can key every set and dictionary by ExternalId alone.
    /// </summary>
    private static IReadOnlyList<Document> CollapseCopies(IReadOnlyList<Document> members)
    {
        return members
            .GroupBy(item => item.ExternalId, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(item => item.UpdatedAt).ThenBy(item => item.ConnectionId).First())
            .ToArray();
    }

    /// <summary>
    /// Provider ids are compared ordinally, so a chain never spans two providers.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Document>> GroupJourneys(IReadOnlyList<Document> documents)
    {
        return documents.GroupBy(item => item.ProviderId, StringComparer.Ordinal)
            .SelectMany(GroupProvider)
            .ToArray();
    }

    /// <summary>
    /// Runs four passes in order: order chains, then e-waybills no order claimed, then unused
    /// assignments, then unused receipts. The later passes may append into chains built earlier,
    /// which is why chains are kept as List&lt;Document&gt; and cast back. Moving a pass changes
    /// which documents become hosts.
    /// </summary>
    private static IEnumerable<IReadOnlyList<Document>> GroupProvider(IEnumerable<Document> documents)
    {
        var raw = documents.ToArray();
        var members = CollapseCopies(raw);
        var orders = members.Where(item => IsKind(item, "transport_order")).ToArray();
        var etrns = members.Where(item => IsKind(item, "consignment_note")).ToArray();
        var receipts = members.Where(item => IsKind(item, "forwarder_receipt") || IsKind(item, "warehouse_receipt")).ToArray();
        var assignments = members.Where(item => IsKind(item, "forwarder_assignment")).ToArray();
        // Each e-waybill maps to at most one owning order id, or to null. CollapseCopies already
        // made ExternalIds unique, so ToDictionary cannot hit a duplicate key.
        var ownerByEtrn = etrns.ToDictionary(etrn => etrn.ExternalId, etrn => OwnerOrderId(etrn, orders, assignments), StringComparer.Ordinal);
        // Maps each receipt id to the set of order ids it belongs to. One receipt may belong to
        // several orders.
        var receiptOrders = MapReceiptsToOrders(receipts, orders, etrns, assignments, ownerByEtrn);
        var chains = new List<IReadOnlyList<Document>>();
        var usedAssignments = new HashSet<string>(StringComparer.Ordinal);
        var usedReceipts = new HashSet<string>(StringComparer.Ordinal);
        var claimedEtrns = new HashSet<string>(StringComparer.Ordinal);

        // Orders are walked by Date and then Number. Null dates sort first under the default
        // nullable comparer.
        foreach (var order in orders.OrderBy(item => item.Date).ThenBy(item => item.Number, StringComparer.Ordinal))
        {
            var orderEtrns = etrns.Where(etrn => string.Equals(ownerByEtrn.GetValueOrDefault(etrn.ExternalId), order.ExternalId, StringComparison.Ordinal)).ToArray();
            foreach (var etrn in orderEtrns)
                claimedEtrns.Add(etrn.ExternalId);
            // Picks assignments linked to the order or to any of its e-waybills. The same
            // assignment can enter several order chains, and those counts above 1 are what
            // ChainMembership reports.
            var orderAssignments = assignments.Where(item => LinkedTo(item, order) || orderEtrns.Any(etrn => LinkedTo(item, etrn))).ToArray();
            var orderReceipts = receipts.Where(receipt => receiptOrders.TryGetValue(receipt.ExternalId, out var linked) && linked.Contains(order.ExternalId)).ToArray();
            foreach (var receipt in orderReceipts)
                usedReceipts.Add(receipt.ExternalId);
            foreach (var assignment in orderAssignments)
                usedAssignments.Add(assignment.ExternalId);
            var live = orderEtrns.Where(document => !Document.IsCancellation(document)).ToArray();
            var cancelled = orderEtrns.Where(Document.IsCancellation).ToArray();
            // splitEtrns holds the e-waybills that each get a chain of their own. With live ones
            // present, each cancelled one is split off. With none live, cancelled ones are split
            // only when there are two or more; a single cancelled e-waybill stays inside the order
            // chain.
            var splitEtrns = live.Length > 0 ? cancelled : cancelled.Length > 1 ? cancelled : Array.Empty<Document>();
            // orderChainEtrns is what goes into the order's own chain: the live e-waybills, or
            // all cancelled ones when none is live. It is empty when the cancelled ones were split
            // off. For example, 2 live and 1 cancelled gives one chain with the 2 live, plus a
            // chain for the cancelled one.
            var orderChainEtrns = splitEtrns.Length > 0 && live.Length == 0 ? Array.Empty<Document>() : live.Length > 0 ? live : cancelled;

            // The order's own chain is skipped only when every e-waybill was cancelled and split
            // off. An order with no e-waybills still gets its chain. For example, 0 live and 2
            // cancelled give no order chain but two single-e-waybill chains, while 0 live and 1
            // cancelled give one order chain holding that e-waybill.
            if (orderChainEtrns.Length > 0 || splitEtrns.Length == 0)
                chains.Add(OrderGroup(orderAssignments, order, orderChainEtrns, orderReceipts));

            // Each split chain repeats the order together with its assignments and receipts, so
            // those documents are members of several chains.
            foreach (var document in splitEtrns)
                chains.Add(OrderGroup(orderAssignments, order, new[] { document }, orderReceipts));
        }

        // The set of claimed e-waybills is read lazily, and chains created in this loop are
        // candidate hosts too. An e-waybill linked to an earlier stand-alone e-waybill therefore
        // joins that chain instead of starting its own.
        foreach (var etrn in etrns.Where(document => !claimedEtrns.Contains(document.ExternalId)))
        {
            if (AttachToHosts(etrn, chains, claimedEtrns))
                continue;

            // Otherwise the e-waybill starts a new chain with its first linked assignment, even
            // one already used by an order chain, and with unused receipts linked to the e-waybill
            // or that assignment. The e-waybill stands in the order slot of BelongsToOrder.
            var assignment = FindAssignment(etrn, assignments);
            var related = receipts.Where(receipt => !usedReceipts.Contains(receipt.ExternalId)
                && ShipmentPath.BelongsToOrder(receipt, etrn, new[] { etrn }, assignment is null ? Array.Empty<Document>() : new[] { assignment }))
                .ToArray();
            foreach (var receipt in related)
                usedReceipts.Add(receipt.ExternalId);
            var chain = new List<Document>();
            if (assignment is not null)
            {
                chain.Add(assignment);
                usedAssignments.Add(assignment.ExternalId);
            }

            chain.Add(etrn);
            chain.AddRange(related);
            chains.Add(chain);
        }

        // Assignments left over join every chain they link to. If they link to none, they start a
        // chain with their linked, still unused receipts.
        foreach (var assignment in assignments.Where(item => !usedAssignments.Contains(item.ExternalId)))
        {
            if (AttachToHosts(assignment, chains, usedAssignments))
                continue;

            var related = receipts.Where(receipt => !usedReceipts.Contains(receipt.ExternalId)
                && ShipmentPath.LinkedTo(receipt, assignment)).ToArray();
            foreach (var receipt in related)
                usedReceipts.Add(receipt.ExternalId);
            chains.Add(new List<Document> { assignment }.Concat(related).ToList());
        }

        // Receipts still unused join every chain holding a member they link to, or else stand
        // alone. Every chain built above is a List<Document>, so the cast succeeds.
        foreach (var receipt in receipts.Where(item => !usedReceipts.Contains(item.ExternalId)))
        {
            var hosts = chains.Where(chain => chain.Any(item => ShipmentPath.LinkedTo(receipt, item))).ToArray();
            if (hosts.Length == 0)
                chains.Add(new List<Document> { receipt });
            else
                foreach (var host in hosts)
                    if (host is List<Document> mutable)
                        mutable.Add(receipt);
        }

        return chains;
    }

    /// <summary>
    /// Tries the links in order of strength. Direct links come first: when several orders are
    /// linked directly, the one named by the e-waybill's RelatedGroupId wins, else the newest. Next
    /// comes a unique order in the same related group, then a unique order sharing a link key, then
    /// a unique order whose first linked assignment is the e-waybill's. If a looser tier is
    /// ambiguous, the next tier is tried; when all fail, the e-waybill has no owner and is handled
    /// by the unclaimed pass.
    /// </summary>
    private static string OwnerOrderId(Document etrn, IReadOnlyList<Document> orders, IReadOnlyList<Document> assignments)
    {
        var candidates = orders.Where(order => DirectLink(etrn, order)).ToArray();
        if (candidates.Length == 1) return candidates[0].ExternalId;
        if (candidates.Length > 1) return (candidates.FirstOrDefault(order => string.Equals(etrn.RelatedGroupId, order.ExternalId, StringComparison.Ordinal)) ?? candidates.OrderByDescending(order => order.UpdatedAt).First()).ExternalId;

        var related = orders.Where(order => SameRelatedGroup(etrn, order)).ToArray();
        if (related.Length == 1) return related[0].ExternalId;

        var shared = orders.Where(order => ShareRelatedKey(etrn, order)).ToArray();
        if (shared.Length == 1) return shared[0].ExternalId;

        var assignment = FindAssignment(etrn, assignments);
        if (assignment is null) return null;
        // Only each order's first linked assignment is compared, because FindAssignment stops at
        // the first match in list order.
        var byAssignment = orders.Where(order => FindAssignment(order, assignments)?.ExternalId == assignment.ExternalId).ToArray();
        return byAssignment.Length == 1 ? byAssignment[0].ExternalId : null;
    }

    /// <summary>
    /// Members are laid out as assignments, order, e-waybills, receipts. BuildStages re-sorts them,
    /// but members[0] fallbacks elsewhere see this order.
    /// </summary>
    private static List<Document> OrderGroup(IReadOnlyList<Document> orderAssignments, Document order, IReadOnlyList<Document> waybills, IReadOnlyList<Document> receipts)
    {
        var result = new List<Document>();
        result.AddRange(orderAssignments);
        result.Add(order);
        result.AddRange(waybills);
        result.AddRange(receipts);
        return result;
    }

    /// <summary>
    /// First, a receipt maps to every order it links to directly, or through an e-waybill owned by
    /// that order. Unmatched receipts are then clustered by their first linked assignment. Receipts
    /// with no assignment share the empty key, so they pair with orders that have no assignment
    /// either.
    /// </summary>
    private static Dictionary<string, HashSet<string>> MapReceiptsToOrders(
        IReadOnlyList<Document> receipts,
        IReadOnlyList<Document> orders,
        IReadOnlyList<Document> etrns,
        IReadOnlyList<Document> assignments,
        IReadOnlyDictionary<string, string> ownerByEtrn)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var unmatched = new List<Document>();
        foreach (var receipt in receipts)
        {
            var linked = orders.Where(order => ReceiptMatchesOrder(receipt, order, etrns, ownerByEtrn))
                .Select(order => order.ExternalId)
                .ToHashSet(StringComparer.Ordinal);
            if (linked.Count > 0)
                result[receipt.ExternalId] = linked;
            else
                unmatched.Add(receipt);
        }

        // Clusters with no orders under the same assignment key are skipped, and those receipts
        // stay unmapped for the later passes.
        foreach (var cluster in unmatched.GroupBy(receipt => FindAssignment(receipt, assignments)?.ExternalId ?? string.Empty, StringComparer.Ordinal))
        {
            var clusterOrders = orders.Where(order => string.Equals(FindAssignment(order, assignments)?.ExternalId ?? string.Empty, cluster.Key, StringComparison.Ordinal)).ToArray();
            if (clusterOrders.Length == 0) continue;
            var receiptsInCluster = cluster.ToArray();
            // With one receipt or one order in the cluster, no pairing is needed: each receipt
            // maps to every order in the cluster. For example, one receipt and three orders map
            // that receipt to all three.
            if (receiptsInCluster.Length == 1 || clusterOrders.Length == 1)
            {
                var everyOrder = clusterOrders.Select(order => order.ExternalId).ToHashSet(StringComparer.Ordinal);
                foreach (var receipt in receiptsInCluster)
                    result[receipt.ExternalId] = everyOrder;
            }
            else
            {
                // Otherwise receipts pair with orders by position after both are sorted by date
                // (missing dates last), NumberRank and UpdatedAt.
                var orderedOrders = clusterOrders.OrderBy(order => order.Date ?? DateOnly.MaxValue).ThenBy(order => NumberRank(order.Number)).ThenBy(order => order.UpdatedAt).ToArray();
                var orderedReceipts = receiptsInCluster.OrderBy(receipt => receipt.Date ?? DateOnly.MaxValue).ThenBy(receipt => NumberRank(receipt.Number)).ThenBy(receipt => receipt.UpdatedAt).ToArray();
                var count = Math.Min(orderedOrders.Length, orderedReceipts.Length);
                for (var index = 0; index < orderedReceipts.Length; index++)
                {
                    // Surplus receipts go to the last order that was paired. With 3 receipts and 2
                    // orders, count is 2, so receipt index 2 takes Math.Min(2, 1) = 1, which is
                    // the second order. With 2 receipts and 3 orders, the third order gets no
                    // receipt.
                    var order = orderedOrders[Math.Min(index, count - 1)];
                    result[orderedReceipts[index].ExternalId] = new HashSet<string>(StringComparer.Ordinal) { order.ExternalId };
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Only DirectLink counts here, not the looser related-group or shared-key tests of LinkedTo.
    /// </summary>
    private static bool ReceiptMatchesOrder(
        Document receipt,
        Document order,
        IReadOnlyList<Document> etrns,
        IReadOnlyDictionary<string, string> ownerByEtrn)
    {
        return DirectLink(receipt, order)
            || etrns.Any(etrn => string.Equals(ownerByEtrn.GetValueOrDefault(etrn.ExternalId), order.ExternalId, StringComparison.Ordinal) && DirectLink(receipt, etrn));
    }

    /// <summary>
    /// Numbers made only of digits sort first and by value, so "9" (0, 9, "9") comes before "10"
    /// (0, 10, "10"). Anything else, including signs, spaces, separators or digit strings too long
    /// for a long, ranks as (1, 0, text) after them.
    /// </summary>
    private static (int, long, string) NumberRank(string? number)
    {
        var normalized = number?.Trim() ?? string.Empty;
        return long.TryParse(normalized, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? (0, value, normalized)
            : (1, 0, normalized);
    }

    /// <summary>
    /// Used in the unclaimed-e-waybill pass with the e-waybill itself passed as the order.
    /// </summary>
    private static bool BelongsToOrder(
        Document receipt,
        Document order,
        IReadOnlyList<Document> orderEtrns,
        IReadOnlyList<Document> orderAssignments)
    {
        return LinkedTo(receipt, order)
            || orderEtrns.Any(etrn => LinkedTo(receipt, etrn))
            || orderAssignments.Any(assignment => LinkedTo(receipt, assignment));
    }

    /// <summary>
    /// The document is appended to every linked chain that does not already hold its ExternalId. It
    /// is marked used whenever some chain links to it, even if every host already held it. False
    /// means no chain links and the caller must start a new one.
    /// </summary>
    private static bool AttachToHosts(Document document, List<IReadOnlyList<Document>> groups, HashSet<string> used)
    {
        var hosts = groups.Where(group => group.Any(item => LinkedTo(document, item))).ToArray();
        if (hosts.Length == 0)
            return false;

        foreach (var group in hosts)
            if (group is List<Document> mutable && mutable.All(item => !string.Equals(item.ExternalId, document.ExternalId, StringComparison.Ordinal)))
                mutable.Add(document);

        used.Add(document.ExternalId);
        return true;
    }

    /// <summary>
    /// Returns the first linked assignment in list order; later ones are ignored.
    /// </summary>
    private static Document? FindAssignment(Document document, IReadOnlyList<Document> assignments)
    {
        return assignments.FirstOrDefault(item => LinkedTo(document, item));
    }

    /// <summary>
    /// All three tests treat both arguments alike, so swapping them never changes the result.
    /// </summary>
    private static bool LinkedTo(Document left, Document right)
    {
        return DirectLink(left, right) || SameRelatedGroup(left, right) || ShareRelatedKey(left, right);
    }

    /// <summary>
    /// Two copies with the same ExternalId never match. Two documents do match when they cite a
    /// common id, even one that is not among the documents: A with RelatedIds {X} and B with
    /// RelatedGroupId X are linked.
    /// </summary>
    private static bool ShareRelatedKey(Document left, Document right)
    {
        if (string.Equals(left.ExternalId, right.ExternalId, StringComparison.Ordinal))
            return false;

        var leftKeys = LinkKeys(left);
        return leftKeys.Overlaps(LinkKeys(right));
    }

    /// <summary>
    /// Collects the non-blank related group id and related ids, excluding the document's own id so
    /// that a self-reference cannot link it to anything. The set is rebuilt on every call.
    /// </summary>
    private static HashSet<string> LinkKeys(Document document)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);

        if (!string.IsNullOrWhiteSpace(document.RelatedGroupId) &&
            !string.Equals(document.RelatedGroupId, document.ExternalId, StringComparison.Ordinal))
        {
            result.Add(document.RelatedGroupId);
        }

        foreach (var id in document.RelatedIds)
        {
            if (string.IsNullOrWhiteSpace(id))
                continue;
            if (string.Equals(id, document.ExternalId, StringComparison.Ordinal))
                continue;

            result.Add(id);
        }

        return result;
    }

    /// <summary>
    /// A link exists when either side names the other's ExternalId, through a non-blank
    /// RelatedGroupId or through RelatedIds. The comparison is ordinal.
    /// </summary>
    private static bool DirectLink(Document left, Document right)
    {
        if (string.Equals(left.ExternalId, right.ExternalId, StringComparison.Ordinal))
            return false;

        if (!string.IsNullOrWhiteSpace(left.RelatedGroupId)
            && string.Equals(left.RelatedGroupId, right.ExternalId, StringComparison.Ordinal))
            return true;

        if (!string.IsNullOrWhiteSpace(right.RelatedGroupId)
            && string.Equals(right.RelatedGroupId, left.ExternalId, StringComparison.Ordinal))
            return true;

        return left.RelatedIds.Contains(right.ExternalId, StringComparer.Ordinal)
               || right.RelatedIds.Contains(left.ExternalId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Both sides must carry the same non-blank RelatedGroupId.
    /// </summary>
    private static bool SameRelatedGroup(Document left, Document right)
    {
        return !string.IsNullOrWhiteSpace(left.RelatedGroupId)
               && string.Equals(left.RelatedGroupId, right.RelatedGroupId, StringComparison.Ordinal);
    }

    private static bool IsKind(Document document, string kind)
    {
        return string.Equals(document.DocumentKind, kind, StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses PickPrimary without ChainId's special case for a withdrawn e-waybill.
    /// </summary>
    private static string JourneyIdOf(IReadOnlyList<Document> members)
    {
        return PickPrimary(members).ExternalId;
    }

    /// <summary>
    /// Title is the headline, Body the detail text, and StageCaption the stage caption, which may
    /// be null.
    /// </summary>
    public sealed record ChangeText(string Title, string Body, string? StageCaption);

    /// <summary>
    /// Подпись изменения, а не сухая строка лога — по журналу идёт ориентир, что и какой цепочки коснулось.
    /// </summary>
    public static ChangeText DescribeChange(
        EtrnEvent item,
        Document? document,
        IReadOnlyList<Document>? journey = null,
        IReadOnlyList<Title>? titles = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        // When the document is unknown, the event's external id stands in as the number.
        var number = document?.Number ?? item.ExternalId;
        var counterparty = document?.Counterparty.DisplayName;
        var caption = StageCaption(item, document);
        var title = EventTitle(item, document);
        // With a journey, the body lists every chain document with its current state, one per
        // line. Otherwise it is one line of number, caption and counterparty joined by " · " with
        // blanks skipped, so "15", null and "X" give "15 · X".
        var body = journey is { Count: > 0 }
            ? ChainBody(journey, titles ?? Array.Empty<Title>())
            : Join(" · ", number, caption, counterparty);
        return new ChangeText(title, body, caption);
    }

    /// <summary>
    /// Lines are sorted by ChainOrder and then by ordinal number. Titles only affect the lines for
    /// e-waybills.
    /// </summary>
    private static string ChainBody(IReadOnlyList<Document> journey, IReadOnlyList<Title> titles)
    {
        return string.Join(
            "\n",
            journey
                .OrderBy(item => ChainOrder(item.DocumentKind))
                .ThenBy(item => item.Number, StringComparer.Ordinal)
                .Select(item => $"{ChainName(item)}: {ChainState(item, titles)}"));
    }

    /// <summary>
    /// Receipts sort before the order here, unlike PipelineOrder, which places the order right
    /// after the assignment.
    /// </summary>
    private static int ChainOrder(string kind) => kind switch
    {
        "forwarder_assignment" => 0,
        "forwarder_receipt" or "warehouse_receipt" => 1,
        "transport_order" => 2,
        "consignment_note" => 3,
        _ => 4
    };

    /// <summary>
    /// The order is named "Заявка" here, while KindLabel uses "Заказ". The trimmed number is
    /// appended only when non-blank.
    /// </summary>
    private static string ChainName(Document document)
    {
        var name = document.DocumentKind switch
        {
            "forwarder_assignment" => "Поручение",
            "forwarder_receipt" => "Расписка",
            "warehouse_receipt" => "Складская расписка",
            "transport_order" => "Заявка",
            "consignment_note" => "ЭТрН",
            _ => KindLabel(document.DocumentKind)
        };
        var number = document.Number?.Trim();
        return string.IsNullOrWhiteSpace(number) ? name : $"{name} {number}";
    }

    /// <summary>То, что сейчас происходит с документом, — без процентов и английских кодов.</summary>
    private static string ChainState(Document document, IReadOnlyList<Title> titles)
    {
        // Cancellation and problems come before any progress. An assignment takes the neuter verb
        // forms and every other kind the feminine ones.
        if (Document.IsCancellation(document))
            return document.DocumentKind == "forwarder_assignment" ? "отменено" : "отменена";
        if (Document.IsProblem(document))
            return "ошибка";

        if (document.DocumentKind == "consignment_note")
        {
            var own = titles.Where(item => item.ConnectionId == document.ConnectionId
                                           && string.Equals(item.ExternalId, document.ExternalId, StringComparison.Ordinal))
                .ToArray();
            // Counts a title only when it carries a signer name. Unlike TitleCountsAsSigned, the
            // Rejected status is not checked here.
            bool Signed(string knd) => own.Any(item => string.Equals(item.Knd, knd, StringComparison.Ordinal)
                                                       && !string.IsNullOrWhiteSpace(item.SignerName));
            // Checks run from the furthest stage back. Cargo issued is judged by
            // CargoIssuedCounts, which can accept an unsigned title.
            if (own.Any(item => CargoIssuedCounts(document, item))) return "груз сдан";
            if (Signed("1110341")) return "получатель принял";
            if (Signed("1110340")) return "водитель принял";
            if (Signed("1110339")) return "отправлена";
            // A 1110339 title without a signer means the e-waybill is still waiting to go out.
            if (own.Any(item => string.Equals(item.Knd, "1110339", StringComparison.Ordinal))) return "ожидает отправки";
        }

        if (PaintsSigned(document))
            return document.DocumentKind == "forwarder_assignment" ? "подписано" : "подписана";

        return document.DocumentKind == "forwarder_assignment" ? "поступило" : "сформирована";
    }

    /// <summary>
    /// Only members that count toward the chain are considered. The baseline is the explicit seen
    /// time for the chain when it is non-default. Otherwise it is the latest SeenAt, but only if
    /// every scoped member carries one.
    /// </summary>
    private static bool ChainUnread(
        IReadOnlyList<Document> members,
        IReadOnlyDictionary<(Guid ConnectionId, string ExternalId), int> chainMembership,
        IReadOnlyDictionary<(Guid ConnectionId, string ExternalId), DateTimeOffset> eventTimes,
        IReadOnlyDictionary<(Guid ConnectionId, string JourneyId), DateTimeOffset>? seenChains,
        string journeyId)
    {
        var scoped = members.Where(item => CountsTowardChain(item, chainMembership)).ToArray();
        if (scoped.Length == 0) return false;
        // Looks up the seen key by the first scoped member's connection.
        var connection = scoped[0].ConnectionId;
        DateTimeOffset? seen = null;
        if (seenChains is not null && seenChains.TryGetValue((connection, journeyId), out var explicitSeen) && explicitSeen != default)
            seen = explicitSeen;
        else
        {
            var stamped = scoped.Where(item => item.SeenAt is { } at && at != default).ToArray();
            if (stamped.Length == scoped.Length) seen = stamped.Max(item => item.SeenAt)!.Value;
        }

        // With no baseline, the documents' own Unread flags decide. With one, the chain is unread
        // when any scoped member's latest event is later: seen at 10:00 with events at 09:00 and
        // 10:05 gives true.
        if (seen is null) return scoped.Any(item => item.Unread);
        return scoped.Any(item => eventTimes.TryGetValue((item.ConnectionId, item.ExternalId), out var at) && at != default && at > seen.Value);
    }

    /// <summary>Документ исключителен для цепочки, либо это не поручение.</summary>
    /// <remarks>
    /// Поручение входит сразу в несколько цепочек, но его события относятся не к цепочке, а ко всей этой связке, —
    /// пометка о новом событии от поручения будила все цепочки сразу.
    /// </remarks>
    private static bool CountsTowardChain(
        Document document,
        IReadOnlyDictionary<(Guid ConnectionId, string ExternalId), int> chainMembership)
    {
        // A document missing from the membership map also counts as exclusive here.
        if (IsExclusiveToChain(document, chainMembership))
            return true;

        return !IsKind(document, "forwarder_assignment");
    }

    /// <summary>
    /// Builds one row from one chain. The representative document gives the row its identity,
    /// PickPrimary gives its kind, date and INN, and the stage tree and working e-waybill give its
    /// status.
    /// </summary>
    private static DocumentListItemDto ToJourney(
        IReadOnlyList<Document> members,
        IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> eventTimes,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> earliestEvents,
        IReadOnlyDictionary<(Guid ConnectionId, string ExternalId), int> chainMembership,
        IReadOnlyDictionary<(Guid ConnectionId, string JourneyId), DateTimeOffset>? seenChains)
    {
        var primary = PickPrimary(members);
        var stages = BuildStages(members, titlesByDoc, eventTimes);
        var last = stages.Count == 0 ? null : stages[^1];
        var etrns = members.Where(item => IsKind(item, "consignment_note")).ToArray();
        // The working e-waybill is the non-withdrawn one furthest along by title progress.
        // Cancelled documents are not excluded here; only IsWithdrawn is.
        var working = WorkingEtrn(etrns, titlesByDoc);
        var withdrawnCount = etrns.Count(item => item.IsWithdrawn);
        // The row counts as withdrawn only when no working e-waybill is left and at least one
        // e-waybill was withdrawn.
        var withdrawnOnly = working is null && withdrawnCount > 0;
        var related = BuildRelated(members);
        // Collects the distinct title codes across all members in the order first seen; they
        // become the comma-separated Titles text.
        var titleNumbers = members
            .SelectMany(member => titlesByDoc.TryGetValue((member.ConnectionId, member.ExternalId), out var found) ? found : Array.Empty<Title>())
            .Select(title => title.Knd)
            .Where(knd => !string.IsNullOrWhiteSpace(knd))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // The representative is the working e-waybill, else the only e-waybill when it was
        // withdrawn, else the primary document. Its connection and id are what FindJourney and
        // ContainsDocument match against.
        var representative = working ?? (withdrawnOnly && etrns.Length == 1 ? etrns[0] : primary);
        var (lastStatus, lastStageIcon) = ParentStatus(members, working, withdrawnCount, withdrawnOnly, last, titlesByDoc);
        var journeyId = ChainId(members);
        // StageName prefers the last tree stage's caption. IsComplete needs a working e-waybill
        // whose cargo-issued title counts. UpdatedAt is the chain maximum that ToListItems sorts
        // by.
        var item = new DocumentListItemDto
        {
            ConnectionId = representative.ConnectionId,
            ExternalId = representative.ExternalId,
            JourneyId = journeyId,
            ProviderId = representative.ProviderId,
            DocumentKind = primary.DocumentKind,
            KindLabel = KindLabel(primary.DocumentKind),
            Number = ParentNumber(members, working),
            Date = primary.Date,
            Counterparty = PartyCaption(members, representative, primary) ?? string.Empty,
            OurInn = primary.OurParty.Inn,
            StateName = representative.StateName,
            StageName = last?.Caption ?? representative.StageName,
            LastStatus = lastStatus,
            LastStageIcon = lastStageIcon,
            LastStageKey = last?.Key,
            Titles = string.Join(", ", titleNumbers),
            Unread = ChainUnread(members, chainMembership, eventTimes, seenChains, journeyId),
            IsComplete = working is not null && HasIssuedCargo(working, titlesByDoc),
            IsWithdrawn = withdrawnOnly,
            HasCancelled = members.Any(Document.IsCancellation),
            HasError = members.Any(Document.IsProblem),
            OpenUrl = (representative.OpenUrl ?? primary.OpenUrl)?.ToString(),
            UpdatedAt = members.Max(item => item.UpdatedAt),
            PathStages = stages,
            RelatedObjects = related
        };

        // The sheet columns are filled after construction because FillSheet sets properties on the
        // finished row.
        FillSheet(item, members, titlesByDoc, working, earliestEvents, eventTimes);
        return item;
    }

    /// <summary>
    /// Uses the first assignment, the first order and the first forwarder receipt (else the first
    /// warehouse receipt). For the e-waybill it uses the working one, else the last e-waybill in
    /// member order. Text values are set first, because the cells reuse them.
    /// </summary>
    private static void FillSheet(
        DocumentListItemDto row,
        IReadOnlyList<Document> members,
        IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc,
        Document? working,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> earliestEvents,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> latestEvents)
    {
        var assignment = members.FirstOrDefault(item => IsKind(item, "forwarder_assignment"));
        var order = members.FirstOrDefault(item => IsKind(item, "transport_order"));
        var receipt = members.FirstOrDefault(item => IsKind(item, "forwarder_receipt"))
            ?? members.FirstOrDefault(item => IsKind(item, "warehouse_receipt"));
        var etrn = working ?? members.LastOrDefault(item => IsKind(item, "consignment_note"));

        row.Customer = PartyName(assignment) ?? PartyName(order) ?? string.Empty;
        row.AssignmentDate = DateLabel(assignment, earliestEvents);
        row.ReceiptDate = DateLabel(receipt, earliestEvents);
        row.OrderDate = DateLabel(order, earliestEvents);
        // The e-waybill's loading date is preferred over the order's; only the date part is shown.
        row.LoadingDate = etrn?.LoadingDate?.ToString("dd.MM.yy") ?? order?.LoadingDate?.ToString("dd.MM.yy") ?? string.Empty;
        // The order's route is preferred; the e-waybill's route is used only when the order's is
        // blank.
        row.Route = FirstText(order?.Route, etrn?.Route);
        row.Carrier = order?.CarrierName ?? string.Empty;
        row.Driver = order?.DriverName ?? string.Empty;

        // GroupCell gives each column the tone and note of the document it came from, so a column
        // group is coloured like its document.
        row.AssignmentDateCell = GroupCell(assignment, row.AssignmentDate);
        row.CustomerCell = GroupCell(assignment, row.Customer);
        row.Assignment = DocumentCell(assignment, bold: true);

        row.ReceiptDateCell = GroupCell(receipt, row.ReceiptDate);
        row.Receipt = DocumentCell(receipt);

        row.OrderDateCell = GroupCell(order, row.OrderDate);
        row.TransportOrder = DocumentCell(order, bold: true);
        row.RouteCell = RouteCell(order, row.Route);
        row.CarrierCell = GroupCell(order, row.Carrier);
        row.DriverCell = GroupCell(order, row.Driver);

        row.Consignment = DocumentCell(etrn, bold: true);
        // The four stage columns always read from the single chosen e-waybill's titles.
        row.Sent = TitleCell(etrn, "1110339", titlesByDoc);
        row.DriverAccepted = TitleCell(etrn, "1110340", titlesByDoc);
        row.ConsigneeAccepted = TitleCell(etrn, "1110341", titlesByDoc);
        row.CargoIssued = TitleCell(etrn, "1110342", titlesByDoc);

        // Отменена вся связка: этапы цепочки тоже ушли из работы, отметка у ЭТрН не повод зелёный столбец оставить.
        if (etrn is not null && Document.IsCancellation(etrn))
        {
            // Signed stage cells keep their text, draft ones are blanked, and all of them take the
            // withdrawn tone.
            row.Sent = CancelledStageCell(row.Sent);
            row.DriverAccepted = CancelledStageCell(row.DriverAccepted);
            row.ConsigneeAccepted = CancelledStageCell(row.ConsigneeAccepted);
            row.CargoIssued = CancelledStageCell(row.CargoIssued);
        }
    }

    /// <summary>
    /// The cell text shows at most two lines, split at the first " — ", while the note holds the
    /// full route with every " — " turned into a line break. For "A — B — C", the text is "A\nB —
    /// C" and the note is "A\nB\nC".
    /// </summary>
    private static SheetCellDto RouteCell(Document? order, string route)
    {
        var cell = GroupCell(order, RouteLines(route));
        if (!string.IsNullOrWhiteSpace(route))
            cell.Note = route.Replace(" — ", "\n", StringComparison.Ordinal);
        return cell;
    }

    private static string RouteLines(string route)
    {
        if (string.IsNullOrWhiteSpace(route))
            return string.Empty;
        var parts = route.Split(" — ", 2);
        var first = parts[0].Trim();
        // When the second part is blank, only the first is kept; when the first is empty, only the
        // second.
        if (parts.Length == 1 || string.IsNullOrWhiteSpace(parts[1]))
            return first;
        var second = parts[1].Trim();
        return first.Length == 0 ? second : first + "\n" + second;
    }

    /// <summary>
    /// A missing document gives an empty cell. A blank number shows as "без номера". The note
    /// carries the cancellation reason, falling back to the state name and then to a default, or
    /// else the problem note.
    /// </summary>
    private static SheetCellDto DocumentCell(Document? document, bool bold = false)
    {
        if (document is null)
            return new SheetCellDto();

        var number = document.Number?.Trim();
        var text = string.IsNullOrWhiteSpace(number) ? "без номера" : number;
        var withdrawn = Document.IsCancellation(document);
        return new SheetCellDto
        {
            Text = text,
            Tone = DocumentTone(document),
            Bold = bold,
            Note = withdrawn
                ? FirstText(document.OutcomeReason, CancellationNote(document))
                : Document.IsProblem(document) ? ProblemNote(document) : null
        };
    }

    /// <summary>
    /// The creation time is preferred, then the earliest event time, then a non-default UpdatedAt,
    /// each shown with its time. The bare document date is used only when all three are missing.
    /// </summary>
    private static string DateLabel(Document? document, IReadOnlyDictionary<(Guid, string), DateTimeOffset> earliestEvents)
    {
        if (document is null)
            return string.Empty;
        var at = document.CreatedAt
                 ?? EventAt(document, earliestEvents)
                 ?? StoredAt(document.UpdatedAt);
        return at is { } moment
            ? MomentLabel(moment)
            : document.Date?.ToString("dd.MM.yy") ?? string.Empty;
    }

    private static DateTimeOffset? EventAt(
        Document document,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> times)
    {
        return times.TryGetValue((document.ConnectionId, document.ExternalId), out var at) && at != default ? at : null;
    }

    private static DateTimeOffset? StoredAt(DateTimeOffset at)
    {
        return at == default ? null : at;
    }

    /// <summary>
    /// Converts to a fixed +03:00 offset whatever the server's zone, so an instant at 07:30 UTC
    /// prints as 10:30.
    /// </summary>
    private static string MomentLabel(DateTimeOffset at)
    {
        return at.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yy HH:mm");
    }

    /// <summary>
    /// With no document the cell is plain text with no tone. Otherwise it takes the document's tone
    /// and note but shows the given text.
    /// </summary>
    private static SheetCellDto GroupCell(Document? document, string text)
    {
        if (document is null)
            return new SheetCellDto { Text = text ?? string.Empty };

        var cell = DocumentCell(document);
        cell.Text = text ?? string.Empty;
        return cell;
    }

    /// <summary>
    /// Produces one stage column of the sheet for one title code of the chosen e-waybill.
    /// </summary>
    private static SheetCellDto TitleCell(Document? etrn, string knd, IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc)
    {
        if (etrn is null)
            return new SheetCellDto();

        titlesByDoc.TryGetValue((etrn.ConnectionId, etrn.ExternalId), out var titles);
        var title = FindTitle(titles, knd);
        // The cargo-issued column shows only a title that is signed or counts as issued, and then
        // always with the signed tone; a draft of this title leaves the column empty.
        if (knd == "1110342")
        {
            if (title is null || (!CargoIssuedCounts(etrn, title) && !TitleSigned(title)))
                return new SheetCellDto();
            return SignedTitleCell(title);
        }

        // For the other codes: a title that counts as signed is shown as signed, and any other
        // title present is shown as a draft with its own time.
        if (TitleCountsAsSigned(etrn, title))
            return SignedTitleCell(title);

        if (title is not null)
            return DraftTitleCell(title.AppearedAt);

        if (knd is "1110340" or "1110341")
        {
            // Груз у водителя, у грузополучателя титула ещё нет — столбец не пуст.
            var sent = FindTitle(titles, "1110339");
            if (TitleSigned(sent))
                return DraftTitleCell(sent!.AppearedAt);
        }

        return new SheetCellDto();
    }

    /// <summary>
    /// Returns the first title with the code; null or empty lists give null.
    /// </summary>
    private static Title? FindTitle(IReadOnlyList<Title>? titles, string knd)
    {
        return titles?.FirstOrDefault(item => string.Equals(item.Knd, knd, StringComparison.Ordinal));
    }

    private static bool TitleSigned(Title? title)
    {
        return title is not null && !string.IsNullOrWhiteSpace(title.SignerName);
    }

    /// <summary>
    /// A rejected title never counts. A signer name makes it count. Otherwise the document's
    /// StateCode of 7 makes any title of it count.
    /// </summary>
    private static bool TitleCountsAsSigned(Document? document, Title? title)
    {
        if (title is null || title.Status == TitleStatus.Rejected)
            return false;
        if (TitleSigned(title))
            return true;
        return document?.StateCode == 7;
    }

    private static bool CargoIssuedCounts(Document document, Title title)
    {
        return string.Equals(title.Knd, "1110342", StringComparison.Ordinal) && TitleCountsAsSigned(document, title);
    }

    /// <summary>
    /// Builds a new cell rather than changing the given one. Bold is not copied, so it falls back
    /// to its default.
    /// </summary>
    private static SheetCellDto CancelledStageCell(SheetCellDto cell)
    {
        return new SheetCellDto
        {
            Text = cell.Tone == "draft" ? string.Empty : cell.Text,
            Tone = "withdrawn",
            Note = cell.Note
        };
    }

    private static SheetCellDto SignedTitleCell(Title? title)
    {
        return new SheetCellDto { Text = TitleWhen(title?.AppearedAt), Tone = "signed" };
    }

    private static SheetCellDto DraftTitleCell(DateTimeOffset? at)
    {
        return new SheetCellDto { Text = TitleWhen(at), Tone = "draft" };
    }

    /// <summary>
    /// Prints "есть" when the time is missing or default, so the column still shows the stage
    /// exists.
    /// </summary>
    private static string TitleWhen(DateTimeOffset? at)
    {
        return at is { } moment && moment != default
            ? moment.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yy HH:mm")
            : "есть";
    }

    private static string CancellationNote(Document document)
    {
        return string.IsNullOrWhiteSpace(document.StateName) ? "Отменён" : document.StateName.Trim();
    }

    private static string ProblemNote(Document document)
    {
        return string.IsNullOrWhiteSpace(document.StateName) ? "Ошибка" : document.StateName.Trim();
    }

    /// <summary>
    /// Tone precedence is withdrawn, then error, then signed or draft. A missing document gives an
    /// empty tone.
    /// </summary>
    private static string DocumentTone(Document? document)
    {
        if (document is null)
            return string.Empty;
        if (Document.IsCancellation(document))
            return "withdrawn";
        if (Document.IsProblem(document))
            return "error";
        return PaintsSigned(document) ? "signed" : "draft";
    }

    /// <summary>
    /// For transport orders only a StateCode of 7 counts as signed, and only when the order is
    /// neither cancelled nor a problem. Every other kind uses Document.IsSigned.
    /// </summary>
    private static bool PaintsSigned(Document document)
    {
        if (!string.Equals(document.DocumentKind, "transport_order", StringComparison.Ordinal))
            return Document.IsSigned(document);
        return !Document.IsCancellation(document) && !Document.IsProblem(document) && document.StateCode == 7;
    }

    /// <summary>
    /// A rejected title is shown as withdrawn; otherwise a signer name decides between signed and
    /// draft.
    /// </summary>
    private static string TitleTone(Title title)
    {
        if (title.Status == TitleStatus.Rejected)
            return "withdrawn";
        return string.IsNullOrWhiteSpace(title.SignerName) ? "draft" : "signed";
    }

    /// <summary>
    /// Prefers the first non-blank Who among the counterparties over the main counterparty's
    /// display name, and trims the result. A document with neither gives an empty string, not null.
    /// </summary>
    private static string? PartyName(Document? document)
    {
        if (document is null)
            return null;
        var role = document.Counterparties.Select(item => item.Who).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
        return FirstText(role, document.Counterparty.DisplayName);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstText(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Tries the representative, then the primary document, then every member in turn. A
    /// candidate's counterparty list is read only when its display name is null.
    /// </summary>
    private static string? PartyCaption(IReadOnlyList<Document> members, Document focus, Document primary)
    {
        foreach (var candidate in new[] { focus, primary }.Concat(members))
        {
            var name = candidate.Counterparty.DisplayName
                       ?? candidate.Counterparties.Select(item => item.Who).FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }

        return null;
    }

    /// <summary>
    /// Withdrawn e-waybills are skipped. The rest are ranked by furthest cargo stage, then newest
    /// UpdatedAt, then ordinal number.
    /// </summary>
    private static Document? WorkingEtrn(
        IReadOnlyList<Document> etrns,
        IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc)
    {
        return etrns
            .Where(item => !item.IsWithdrawn)
            .OrderByDescending(item => CargoRank(titlesByDoc, item))
            .ThenByDescending(item => item.UpdatedAt)
            .ThenBy(item => item.Number, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Gives the highest rank among the four known cargo codes present. Titles 1110339 and 1110341
    /// give 3, and unknown codes add nothing.
    /// </summary>
    private static int CargoRank(IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc, Document etrn)
    {
        if (!titlesByDoc.TryGetValue((etrn.ConnectionId, etrn.ExternalId), out var titles) || titles.Count == 0)
            return 0;

        return titles.Max(item => item.Knd switch
        {
            "1110342" => 4,
            "1110341" => 3,
            "1110340" => 2,
            "1110339" => 1,
            _ => 0
        });
    }

    /// <summary>
    /// Checks run in order: a withdrawn-only chain, then a working e-waybill, then an order without
    /// an e-waybill, then an assignment without an order. Only when none applies does the last tree
    /// stage decide.
    /// </summary>
    private static (string Caption, string Icon) ParentStatus(
        IReadOnlyList<Document> members,
        Document? working,
        int withdrawnCount,
        bool withdrawnOnly,
        PathStageDto? last,
        IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc)
    {
        if (withdrawnOnly)
            return ("Отозван", "✖️");

        if (working is not null)
        {
            var cargo = WorkingCargoStatus(working, titlesByDoc);
            // The suffix counts withdrawn e-waybills next to the working one: 1 gives " · +1
            // отозван" and 3 give " · +3 отозвано".
            var suffix = withdrawnCount switch
            {
                0 => string.Empty,
                1 => " · +1 отозван",
                _ => " · +" + withdrawnCount + " отозвано"
            };

            return ((cargo ?? "ЭТрН") + suffix, TitleIcon(WorkingKnd(working, titlesByDoc)));
        }

        if (members.Any(item => IsKind(item, "transport_order")))
            return ("Нет ЭТрН", KindIcon("transport_order"));

        if (members.Any(item => IsKind(item, "forwarder_assignment")))
            return ("Нет заказа", KindIcon("forwarder_assignment"));

        // The fallback icon is the same document emoji written with an explicit variation
        // selector.
        return (FormatLastStatus(last) ?? "Документ", last?.Icon ?? "📄\uFE0F");
    }

    /// <summary>
    /// Among the titles present, this keeps the one whose code comes last in
    /// TitlePipeline.KnownStages order and shows its caption. With no titles, or none of a known
    /// code, the document's stage name is used, filtered by CargoStatus or raw.
    /// </summary>
    private static string? WorkingCargoStatus(Document etrn, IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc)
    {
        if (!titlesByDoc.TryGetValue((etrn.ConnectionId, etrn.ExternalId), out var availableTitles) || availableTitles.Count == 0)
            return CargoStatus(etrn, DocumentCaption(etrn)) ?? etrn.StageName;

        var present = availableTitles
            .Where(item => !string.IsNullOrWhiteSpace(item.Knd))
            .GroupBy(item => item.Knd, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        Title? result = null;
        foreach (var stage in TitlePipeline.KnownStages)
        {
            if (present.TryGetValue(stage.Knd, out var title))
                result = title;
        }

        return result is null
            ? CargoStatus(etrn, DocumentCaption(etrn)) ?? etrn.StageName
            : TitleCaption(result.Knd, result.StageName);
    }

    /// <summary>
    /// True only when some title of the e-waybill passes CargoIssuedCounts; an e-waybill with no
    /// titles entry gives false.
    /// </summary>
    private static bool HasIssuedCargo(Document etrn, IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc)
    {
        return titlesByDoc.TryGetValue((etrn.ConnectionId, etrn.ExternalId), out var availableTitles)
               && availableTitles.Any(item => CargoIssuedCounts(etrn, item));
    }

    /// <summary>
    /// Uses the same "last present in KnownStages order" rule, but returns only the code. Null is
    /// returned when the e-waybill has no titles entry, and TitleIcon then shows the default icon.
    /// </summary>
    private static string? WorkingKnd(Document etrn, IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc)
    {
        if (!titlesByDoc.TryGetValue((etrn.ConnectionId, etrn.ExternalId), out var titles))
            return null;
        return TitlePipeline.KnownStages.Select(item => item.Knd).LastOrDefault(knd => titles.Any(title => string.Equals(title.Knd, knd, StringComparison.Ordinal)));
    }

    /// <summary>
    /// The order's number leads. The e-waybill number is appended only when exactly one
    /// non-withdrawn e-waybill exists and it has a number: order "15" with e-waybill "7" gives
    /// "Заказ 15 · ЭТрН 7".
    /// </summary>
    private static string? ParentNumber(IReadOnlyList<Document> members, Document? working)
    {
        var order = members.FirstOrDefault(item => IsKind(item, "transport_order"));
        if (order is not null)
        {
            var orderPart = PrefixedNumber("Заказ", order.Number);
            var onlyEtrn = members.Count(item => IsKind(item, "consignment_note") && !item.IsWithdrawn);
            if (working is not null && onlyEtrn == 1 && !string.IsNullOrWhiteSpace(working.Number))
                return orderPart + " · " + PrefixedNumber("ЭТрН", working.Number);
            return orderPart;
        }

        if (working is not null)
            return PrefixedNumber("ЭТрН", working.Number);

        var etrn = members.FirstOrDefault(item => IsKind(item, "consignment_note"));
        if (etrn is not null)
            return PrefixedNumber("ЭТрН", etrn.Number);

        var assignment = members.FirstOrDefault(item => IsKind(item, "forwarder_assignment"));
        if (assignment is not null)
            return PrefixedNumber("Поручение", assignment.Number);

        // The last fallback reads members[0], so the chain must not be empty.
        return members[0].Number ?? members[0].ExternalId;
    }

    /// <summary>
    /// A blank number gives the prefix alone, and a number that already contains the prefix
    /// (ignoring case) is kept as it is. So "Заказ 15" stays unchanged and "15" becomes "Заказ 15".
    /// </summary>
    private static string? PrefixedNumber(string prefix, string? number)
    {
        var value = number?.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return prefix;

        return value.Contains(prefix, StringComparison.OrdinalIgnoreCase) ? value : prefix + " " + value;
    }

    /// <summary>
    /// The first order in member order wins, then the most recently updated e-waybill, then the
    /// first assignment, then the first member. The list must be non-empty.
    /// </summary>
    private static Document PickPrimary(IReadOnlyList<Document> members)
    {
        return members.FirstOrDefault(item => IsKind(item, "transport_order"))
               ?? members.Where(item => IsKind(item, "consignment_note")).OrderByDescending(item => item.UpdatedAt).FirstOrDefault()
               ?? members.FirstOrDefault(item => IsKind(item, "forwarder_assignment"))
               ?? members[0];
    }

    private static int KindRank(string? kind) => kind switch
    {
        "consignment_note" => 0,
        "transport_order" => 1,
        "forwarder_assignment" => 2,
        "forwarder_receipt" => 3,
        "warehouse_receipt" => 4,
        _ => 5
    };

    /// <summary>
    /// The remapped ranks list the assignment first, then the order, the forwarder receipt, the
    /// warehouse receipt, the e-waybill, and other kinds last. Ties are broken by number with the
    /// default string comparer.
    /// </summary>
    private static IReadOnlyList<RelatedObjectDto> BuildRelated(IReadOnlyList<Document> members)
    {
        return members
            .OrderBy(item => KindRank(item.DocumentKind) switch
            {
                2 => 0,
                1 => 1,
                3 => 2,
                4 => 3,
                0 => 4,
                _ => 5
            })
            .ThenBy(item => item.Number)
            .Select(item => new RelatedObjectDto
            {
                Kind = item.DocumentKind,
                KindLabel = KindLabel(item.DocumentKind),
                Number = item.Number,
                ExternalId = item.ExternalId,
                StateName = item.StateName
            })
            .ToArray();
    }

    /// <summary>
    /// Events with a default time or a blank id are ignored, so no value stored here is default.
    /// The latest time per document wins.
    /// </summary>
    private static IReadOnlyDictionary<(Guid, string), DateTimeOffset> LatestEventTimes(IReadOnlyList<EtrnEvent>? events)
    {
        var result = new Dictionary<(Guid, string), DateTimeOffset>();
        if (events is null)
            return result;

        foreach (var item in events)
        {
            if (item.OccurredAt == default || string.IsNullOrWhiteSpace(item.ExternalId))
                continue;

            var key = (item.ConnectionId, item.ExternalId);
            if (!result.TryGetValue(key, out var previous) || item.OccurredAt > previous)
                result[key] = item.OccurredAt;
        }

        return result;
    }

    /// <summary>
    /// Same filter as LatestEventTimes, but keeps the earliest time per document for the sheet
    /// dates.
    /// </summary>
    private static IReadOnlyDictionary<(Guid, string), DateTimeOffset> EarliestEventTimes(IReadOnlyList<EtrnEvent>? events)
    {
        var result = new Dictionary<(Guid, string), DateTimeOffset>();
        if (events is null)
            return result;

        foreach (var item in events)
        {
            if (item.OccurredAt == default || string.IsNullOrWhiteSpace(item.ExternalId))
                continue;

            var key = (item.ConnectionId, item.ExternalId);
            if (!result.TryGetValue(key, out var previous) || item.OccurredAt < previous)
                result[key] = item.OccurredAt;
        }

        return result;
    }

    /// <summary>
    /// The latest event time is preferred; otherwise UpdatedAt, or null when it is default.
    /// </summary>
    private static DateTimeOffset? DocumentTime(Document document, IReadOnlyDictionary<(Guid, string), DateTimeOffset> eventTimes)
    {
        return eventTimes.TryGetValue((document.ConnectionId, document.ExternalId), out var at)
            ? at
            : document.UpdatedAt == default ? null : document.UpdatedAt;
    }

    /// <summary>Ступени, соподчинённые перевозчику, без собственных ступеней каждой компании.</summary>
    public static IReadOnlyList<PathStageDto> CarrierChain(IReadOnlyList<PathStageDto> stages)
    {
        ArgumentNullException.ThrowIfNull(stages);

        // A stack of open document ancestors, each with its depth and a flag telling whether it
        // was kept in the result.
        var chain = new List<(int Depth, bool Descendant)>();
        var result = new List<PathStageDto>();

        foreach (var stage in stages)
        {
            // Pops ancestors at the same or a greater depth, so the top of the stack is the parent
            // of the current stage.
            while (chain.Count > 0 && chain[^1].Depth >= stage.Depth)
                chain.RemoveAt(chain.Count - 1);

            // A stage is inside the kept part when it sits at the root level or its parent
            // document was kept.
            var inside = chain.Count == 0 || chain[^1].Descendant;

            // Documents accepted by DocumentKinds.IsForwarderDocument are dropped, and so are
            // title or withdrawn stages whose parent was dropped. A dropped document stays on the
            // stack as not kept, so its own title stages are dropped too. A non-forwarder document
            // is kept even under a dropped parent.
            if (stage.IsDocument && DocumentKinds.IsForwarderDocument(stage.DocumentKind)
                || !stage.IsDocument && !inside)
            {
                if (stage.IsDocument)
                    chain.Add((stage.Depth, false));
                continue;
            }

            // Depth shrinks by the number of dropped ancestors. With a dropped assignment at 0, an
            // order at 1 and an e-waybill at 2, the order moves to 0, the e-waybill to 1, and its
            // title at depth 3 to 2.
            var removed = chain.Count(item => !item.Descendant);
            // The stage is cloned so the caller's list keeps its original depths and tree fields.
            var trimmed = stage.Clone();
            trimmed.Depth = Math.Max(0, stage.Depth - removed);
            result.Add(trimmed);
            if (stage.IsDocument)
                chain.Add((stage.Depth, true));
        }

        // Siblings, children and prefixes changed with the removals, so the tree fields are
        // recomputed.
        Retree(result);
        return result;
    }

    /// <summary>
    /// Stages run in display order, so every ancestor comes before its descendants and already has
    /// its new IsLastSibling when a descendant reads it. Processing in a different order would give
    /// wrong prefixes.
    /// </summary>
    private static void Retree(List<PathStageDto> stages)
    {
        for (var index = 0; index < stages.Count; index++)
        {
            var stage = stages[index];
            var depth = stage.Depth;
            var hasChildren = index + 1 < stages.Count && stages[index + 1].Depth > depth;
            // A stage is the last sibling unless a later stage at its depth appears before any
            // shallower one.
            var isLast = true;
            for (var position = index + 1; position < stages.Count; position++)
            {
                if (stages[position].Depth < depth)
                    break;
                if (stages[position].Depth == depth)
                {
                    isLast = false;
                    break;
                }
            }

            // Holds one flag per level from depth 1 to depth−1, marking where an ancestor still
            // has siblings below. This matches ApplyTree, which skips the first ancestor flag.
            var guides = new bool[Math.Max(0, depth - 1)];
            for (var level = 0; level < guides.Length; level++)
            {
                var anchor = AncestorAt(stages, index, level + 1);
                guides[level] = anchor >= 0 && !stages[anchor].IsLastSibling;
            }

            stage.HasChildren = hasChildren;
            stage.IsLastSibling = isLast;
            stage.IsNested = depth > 0;
            stage.Guides = guides;
            stage.TreePrefix = TreePrefix(Enumerable.Range(0, depth)
                .Select(level => AncestorAt(stages, index, level))
                .Select(anchor => anchor >= 0 && !stages[anchor].IsLastSibling).ToArray(), isLast, depth);
            // Only the final stage stays current.
            stage.IsCurrent = false;
        }

        if (stages.Count > 0)
            stages[^1].IsCurrent = true;
    }

    /// <summary>
    /// Scans back for the nearest stage at the given depth. Meeting a shallower stage first means
    /// there is no ancestor at that depth, and -1 is returned.
    /// </summary>
    private static int AncestorAt(List<PathStageDto> stages, int index, int depth)
    {
        for (var position = index - 1; position >= 0; position--)
        {
            if (stages[position].Depth == depth)
                return position;
            if (stages[position].Depth < depth)
                return -1;
        }

        return -1;
    }

    private static IReadOnlyList<PathStageDto> BuildStages(
        IReadOnlyList<Document> members,
        IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> eventTimes)
    {
        // A member's parent is a linked member of strictly earlier PipelineOrder: the nearest such
        // kind, then the lower number. Members of the same kind never parent each other, so the
        // tree cannot loop.
        var parentOf = members.ToDictionary(item => item.ExternalId, item => FindParent(item, members)?.ExternalId, StringComparer.Ordinal);
        var children = members
            .Where(item => parentOf[item.ExternalId] is not null)
            .GroupBy(item => parentOf[item.ExternalId]!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group
                .OrderBy(item => PipelineOrder(item.DocumentKind))
                .ThenBy(item => item.Date)
                .ThenBy(item => item.Number, StringComparer.Ordinal)
                .ToArray(), StringComparer.Ordinal);

        // Roots are members with no earlier-kind linked member. They use the same ordering as
        // children: pipeline kind, then date, then ordinal number.
        var roots = members
            .Where(item => parentOf[item.ExternalId] is null)
            .OrderBy(item => PipelineOrder(item.DocumentKind))
            .ThenBy(item => item.Date)
            .ThenBy(item => item.Number, StringComparer.Ordinal)
            .ToArray();

        // The first non-blank carrier name among the orders replaces the carrier party on every
        // title stage of the chain.
        var carrierName = members
            .Where(item => IsKind(item, "transport_order"))
            .Select(item => item.CarrierName)
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));

        var list = new List<PathStageDto>();
        for (var index = 0; index < roots.Length; index++)
            Walk(roots[index], Array.Empty<bool>(), index == roots.Length - 1, members, children, titlesByDoc, eventTimes, carrierName, list);

        if (list.Count > 0)
            list[^1].IsCurrent = true;

        return list;
    }

    /// <summary>
    /// Walks depth-first: the document's stage comes first, then its title stages (for e-waybills
    /// only), then a withdrawn marker, then its child documents. Total counts all three groups, so
    /// the last-sibling flag falls on the very last entry.
    /// </summary>
    private static void Walk(
        Document document,
        IReadOnlyList<bool> ancestors,
        bool isLast,
        IReadOnlyList<Document> members,
        IReadOnlyDictionary<string, Document[]> children,
        IReadOnlyDictionary<(Guid, string), IReadOnlyList<Title>> titlesByDoc,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> eventTimes,
        string? carrierName,
        List<PathStageDto> stages)
    {
        var depth = ancestors.Count;
        var isOrder = IsKind(document, "transport_order");
        var isEtrn = IsKind(document, "consignment_note");
        titlesByDoc.TryGetValue((document.ConnectionId, document.ExternalId), out var ownTitles);
        // Only e-waybills collect titles, keeping the first title per code; for other kinds the
        // dictionary stays empty.
        var present = isEtrn
            ? (ownTitles ?? Array.Empty<Title>()).Where(item => !string.IsNullOrWhiteSpace(item.Knd))
                .GroupBy(item => item.Knd, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal)
            : new Dictionary<string, Title>();
        var caption = DocumentCaption(document);
        // Withdrawn documents and StateCode 19 or 20 show "Отозван". Otherwise a cancellation
        // shows its state name and a problem its note. An e-waybill with titles gets no status,
        // because its title stages show the progress; everything else gets the filtered stage
        // name.
        stages.Add(new PathStageDto
        {
            Key = DocumentKey(document, members),
            Icon = KindIcon(document.DocumentKind),
            Caption = caption,
            Status = document.IsWithdrawn || document.StateCode is 19 or 20
                ? "Отозван"
                : Document.IsCancellation(document)
                    ? document.StateName
                    : Document.IsProblem(document)
                        ? ProblemNote(document)
                        : present.Count == 0 ? CargoStatus(document, caption) : null,
            ExternalId = document.ExternalId,
            OpenUrl = document.OpenUrl?.ToString(),
            DocumentKind = document.DocumentKind,
            DocumentNumber = document.Number,
            OccurredAt = DocumentTime(document, eventTimes),
            IsDocument = true,
            IsNested = depth > 0,
            IsWithdrawn = Document.IsCancellation(document),
            IsProblem = Document.IsProblem(document),
            ProblemKind = ProblemKindOf(document),
            ProblemReason = ProblemReasonOf(document),
            ProblemActor = document.OutcomeActor,
            ProblemAt = document.OutcomeAt,
            Tone = DocumentTone(document),
            Signer = isOrder ? OrderSigner(document) : SignerOf(document, DefaultSignerRole(document.DocumentKind)),
            Counterparties = isOrder ? OrderParties(document) : PartiesOf(document, DefaultCounterpartyRole(document.DocumentKind)),
            PartiesAreFacts = isOrder && OrderHasCargoParty(document)
        });

        var rows = children.GetValueOrDefault(document.ExternalId) ?? Array.Empty<Document>();
        var titleRows = isEtrn ? TitleRows(document, present) : Array.Empty<Title>();
        var withdrawn = document.IsWithdrawn;
        var total = titleRows.Count + rows.Length + (withdrawn ? 1 : 0);
        // The tree fields are set only after children are counted, because HasChildren depends on
        // that count.
        ApplyTree(stages[^1], ancestors, isLast, total > 0);

        // Each child level adds a flag telling whether this document still has siblings below it,
        // which draws the vertical guide line.
        var next = ancestors.Append(!isLast).ToArray();
        var index = 0;
        foreach (var title in titleRows)
        {
            var position = ++index == total;
            stages.Add(TitleStage(title.Knd, title, document, next, position, eventTimes, carrierName));
        }

        if (withdrawn)
        {
            var position = ++index == total;
            stages.Add(WithdrawnStage(document, next, position, eventTimes));
        }

        foreach (var child in rows)
        {
            var position = ++index == total;
            Walk(child, next, position, members, children, titlesByDoc, eventTimes, carrierName, stages);
        }
    }

    /// <summary>
    /// Known codes come first in KnownStages order. A cargo-issued title is skipped unless it is
    /// signed or counts as issued. Titles with codes outside KnownStages are appended after them.
    /// </summary>
    private static IReadOnlyList<Title> TitleRows(Document etrn, Dictionary<string, Title> present)
    {
        var result = new List<Title>();
        foreach (var definition in TitlePipeline.KnownStages)
        {
            if (!present.TryGetValue(definition.Knd, out var title))
                continue;
            if (definition.Knd == "1110342" && !TitleSigned(title) && !CargoIssuedCounts(etrn, title))
                continue;
            result.Add(title);
        }

        result.AddRange(present.Values.Where(item => TitlePipeline.KnownStages.All(stage => !string.Equals(stage.Knd, item.Knd, StringComparison.Ordinal))));
        return result;
    }

    private static Document? FindParent(Document child, IReadOnlyList<Document> members)
    {
        return members
            .Where(item => AreLinked(child, item) && PipelineOrder(item.DocumentKind) < PipelineOrder(child.DocumentKind))
            .OrderByDescending(item => PipelineOrder(item.DocumentKind))
            .ThenBy(item => item.Number, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    private static bool AreLinked(Document left, Document right)
    {
        return LinkedTo(left, right);
    }

    /// <summary>Порядок событий и номеров по диаграмме документов, а не «тип за типом» — заявка между поручением и ЭТрН.</summary>
    private static int PipelineOrder(string kind) => kind switch
    {
        "forwarder_assignment" => 0,
        "transport_order" => 1,
        "forwarder_receipt" => 2,
        "warehouse_receipt" => 3,
        "consignment_note" => 4,
        _ => 5
    };

    /// <summary>
    /// E-waybill keys always carry the external id. Other kinds carry it only when the chain holds
    /// more than one of that kind, so a single order gets "order" while two receipts get "receipt:"
    /// plus the id. Unknown kinds use the kind string itself.
    /// </summary>
    private static string DocumentKey(Document document, IReadOnlyList<Document> members)
    {
        var key = document.DocumentKind switch
        {
            "forwarder_assignment" => "assignment",
            "transport_order" => "order",
            "forwarder_receipt" => "receipt",
            "warehouse_receipt" => "warehouse",
            "consignment_note" => "etrn",
            _ => document.DocumentKind
        };
        var sameKind = members.Count(item => string.Equals(item.DocumentKind, document.DocumentKind, StringComparison.Ordinal));
        return key == "etrn" || sameKind > 1 ? key + ":" + document.ExternalId : key;
    }

    private static string DocumentCaption(Document document)
    {
        return NumberedCaption(KindHeadline(document.DocumentKind), document);
    }

    /// <summary>
    /// A number that already contains the caption is shown alone, and a caption that contains the
    /// number is shown alone. Digits-only numbers get " № ". So "15" gives "ЭТрН № 15", "ЭТрН-15"
    /// stays as it is, and "A15" gives "ЭТрН A15".
    /// </summary>
    private static string NumberedCaption(string caption, Document document)
    {
        var number = document.Number?.Trim();
        if (string.IsNullOrWhiteSpace(number))
            return caption;
        if (number.Contains(caption, StringComparison.OrdinalIgnoreCase) || caption.Contains(number, StringComparison.OrdinalIgnoreCase))
            return number.Contains(caption, StringComparison.OrdinalIgnoreCase) ? number : caption;
        return caption + (number.All(char.IsDigit) ? " № " : " ") + number;
    }

    private static string KindHeadline(string? kind) => kind switch
    {
        "forwarder_assignment" => "Поручение",
        "transport_order" => "Заказ на перевозку",
        "forwarder_receipt" => "Экспедиторская расписка",
        "warehouse_receipt" => "Складская расписка",
        "consignment_note" => "ЭТрН",
        _ => KindLabel(kind)
    };

    /// <summary>
    /// Guides drop the first ancestor flag, matching Retree's depth−1 guide array.
    /// </summary>
    private static void ApplyTree(PathStageDto stage, IReadOnlyList<bool> ancestors, bool isLast, bool hasChildren)
    {
        stage.Depth = ancestors.Count;
        stage.TreePrefix = TreePrefix(ancestors, isLast, ancestors.Count);
        stage.Guides = ancestors.Count <= 1 ? Array.Empty<bool>() : ancestors.Skip(1).ToArray();
        stage.IsLastSibling = isLast;
        stage.HasChildren = hasChildren;
    }

    /// <summary>
    /// Draws a bar for each ancestor level that still has siblings below and blanks otherwise, then
    /// an end or tee branch. Ancestors [true, false] with isLast give "│" followed by spaces and "└
    /// ".
    /// </summary>
    private static string TreePrefix(IReadOnlyList<bool> ancestors, bool isLast, int depth)
    {
        if (depth == 0)
            return string.Empty;

        var line = string.Concat(ancestors.Select(open => open ? "│  " : "   "));
        return line + (isLast ? "└ " : "├ ");
    }

    /// <summary>
    /// The status shows the document's state name unless IsEdoPackageName matches it, which would
    /// only repeat the withdrawn caption.
    /// </summary>
    private static PathStageDto WithdrawnStage(
        Document document,
        IReadOnlyList<bool> ancestors,
        bool isLast,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> eventTimes)
    {
        var stage = new PathStageDto
        {
            Key = "withdrawn:" + document.ExternalId,
            Icon = "✖️",
            Caption = "Отозван",
            Status = document.StateName is { Length: > 0 } state && !IsEdoPackageName(state)
                ? state : null,
            ExternalId = document.ExternalId,
            DocumentKind = document.DocumentKind,
            DocumentNumber = document.Number,
            OccurredAt = DocumentTime(document, eventTimes),
            IsDocument = false,
            IsNested = true,
            IsWithdrawn = true,
            Tone = "withdrawn"
        };
        ApplyTree(stage, ancestors, isLast, false);
        return stage;
    }

    /// <summary>
    /// The status is the title's enum name unless it is Unknown or Missing. The time is the title's
    /// own, else the document's time. A cancelled e-waybill turns every title stage withdrawn;
    /// otherwise TitleCountsAsSigned and then TitleTone decide.
    /// </summary>
    private static PathStageDto TitleStage(
        string knd,
        Title title,
        Document etrn,
        IReadOnlyList<bool> ancestors,
        bool isLast,
        IReadOnlyDictionary<(Guid, string), DateTimeOffset> eventTimes,
        string? carrierName)
    {
        var stage = new PathStageDto
        {
            Key = "title:" + etrn.ExternalId + ":" + knd,
            Icon = TitleIcon(knd),
            Caption = TitleCaption(knd, title.StageName),
            Status = title.Status is not TitleStatus.Unknown and not TitleStatus.Missing ? title.Status.ToString() : null,
            Knd = knd,
            ExternalId = etrn.ExternalId,
            DocumentKind = "consignment_note",
            DocumentNumber = etrn.Number,
            OccurredAt = title.AppearedAt ?? DocumentTime(etrn, eventTimes),
            IsDocument = false,
            IsNested = true,
            Signer = SignerOf(title, DefaultSignerRole(knd)),
            Counterparties = CarrierParties(PartiesOf(title, etrn), carrierName),
            Tone = Document.IsCancellation(etrn) ? "withdrawn" : TitleCountsAsSigned(etrn, title) ? "signed" : TitleTone(title)
        };
        ApplyTree(stage, ancestors, isLast, false);
        return stage;
    }

    /// <summary>Тип проблемы из события — см. <see cref="PathStageDto.ProblemKind"/>.</summary>
    private static string? ProblemKindOf(Document document)
    {
        // Cancellation takes priority over problem, so a cancelled document with an error reports
        // "cancelled".
        if (Document.IsCancellation(document)) return "cancelled";
        if (Document.IsProblem(document)) return "error";
        return null;
    }

    private static string? ProblemReasonOf(Document document)
    {
        // The reason falls back from OutcomeReason to the state name, and then to a default word
        // for the problem kind.
        if (ProblemKindOf(document) is null) return null;
        if (!string.IsNullOrWhiteSpace(document.OutcomeReason)) return document.OutcomeReason.Trim();
        if (!string.IsNullOrWhiteSpace(document.StateName)) return document.StateName.Trim();
        return Document.IsCancellation(document) ? "Отменён" : "Ошибка";
    }

    private static bool OrderHasCargoParty(Document document)
    {
        return !string.IsNullOrWhiteSpace(document.CarrierName) || !string.IsNullOrWhiteSpace(document.DriverName);
    }

    /// <summary>
    /// A signer labelled "Перевозчик" whose name neither contains nor is contained in the order's
    /// carrier name (ignoring case) is relabelled "Заказчик". The StageActor changed here is the
    /// one FirstSigner just created.
    /// </summary>
    private static StageActor? OrderSigner(Document document)
    {
        var signer = SignerOf(document, "Заказчик");
        if (signer is null
            || string.IsNullOrWhiteSpace(document.CarrierName)
            || !string.Equals(signer.Role, "Перевозчик", StringComparison.Ordinal))
        {
            return signer;
        }

        var name = signer.Who;
        if (name.Contains(document.CarrierName, StringComparison.OrdinalIgnoreCase)
            || document.CarrierName.Contains(name, StringComparison.OrdinalIgnoreCase))
        {
            return signer;
        }

        signer.Role = "Заказчик";
        return signer;
    }

    /// <summary>
    /// When the order names a carrier or driver, those become its parties. Otherwise the document's
    /// own counterparties are used.
    /// </summary>
    private static IReadOnlyList<StageActor> OrderParties(Document document)
    {
        if (!OrderHasCargoParty(document))
            return PartiesOf(document, DefaultCounterpartyRole(document.DocumentKind));

        var parties = new List<StageActor>();
        if (!string.IsNullOrWhiteSpace(document.CarrierName))
            parties.Add(new StageActor { Role = "Перевозчик", Organization = document.CarrierName.Trim() });
        if (!string.IsNullOrWhiteSpace(document.DriverName))
            parties.Add(new StageActor { Role = "Водитель", PersonName = document.DriverName.Trim() });
        return parties;
    }

    /// <summary>
    /// Each carrier-role party is swapped for a new actor holding only the chain's carrier name;
    /// other roles pass through unchanged.
    /// </summary>
    private static IReadOnlyList<StageActor> CarrierParties(IReadOnlyList<StageActor> parties, string? carrierName)
    {
        if (string.IsNullOrWhiteSpace(carrierName))
            return parties;

        var name = carrierName.Trim();
        return parties
            .Select(item => string.Equals(item.Role, "Перевозчик", StringComparison.Ordinal)
                ? new StageActor { Role = "Перевозчик", Organization = name }
                : item)
            .ToArray();
    }

    private static StageActor? SignerOf(Document document, string role)
    {
        // Неподписанной резолюции подписанта ещё нет.
        if (!PaintsSigned(document))
            return null;
        // The document's own signer role is preferred over the default role for its kind.
        return FirstSigner(document.SignerName, document.SignerOrganization, document.SignerInn, document.SignerRole ?? role);
    }

    /// <summary>
    /// Title signers are taken as they are, with no signed check, unlike document signers.
    /// </summary>
    private static StageActor? SignerOf(Title title, string role)
    {
        return FirstSigner(title.SignerName, title.SignerOrganization, title.SignerInn, title.SignerRole ?? role);
    }

    private static IReadOnlyList<StageActor> PartiesOf(Document document, string role)
    {
        // Listed counterparties win; otherwise the single main counterparty is wrapped with the
        // default role.
        if (document.Counterparties.Count > 0)
            return document.Counterparties;
        return new[] { StageActor.FromParty(role, document.Counterparty) };
    }

    private static IReadOnlyList<StageActor> PartiesOf(Title title, Document etrn)
    {
        if (title.Counterparties.Count > 0)
            return title.Counterparties;

        // Подпись титула указывает только на человека; строкой выводим организацию из показанной ЭТрН, как в остальном журнале.
        return title.Knd switch
        {
            "1110340" or "1110346" => new[] { StageActor.FromParty("Грузоотправитель", etrn.OurParty) },
            "1110339" => new[] { StageActor.FromParty("Перевозчик", etrn.Counterparty) },
            "1110341" => new[] { StageActor.FromParty("Перевозчик", etrn.Counterparty) },
            "1110342" => new[] { StageActor.FromParty("Грузополучатель", etrn.Counterparty) },
            _ => new[] { StageActor.FromParty("Контрагент", etrn.Counterparty) }
        };
    }

    /// <summary>
    /// Returns null only when name, organization and INN are all blank.
    /// </summary>
    private static StageActor? FirstSigner(string? name, string? org, string? inn, string role)
    {
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(org) && string.IsNullOrWhiteSpace(inn))
            return null;
        return new StageActor { Role = role, PersonName = name, Organization = org, Inn = inn };
    }

    /// <summary>
    /// Document kinds and title codes share one switch; the two sets of keys never overlap.
    /// </summary>
    private static string DefaultSignerRole(string? kindOrKnd) => kindOrKnd switch
    {
        "forwarder_assignment" => "Экспедитор",
        "transport_order" => "Перевозчик",
        "forwarder_receipt" => "Экспедитор",
        "warehouse_receipt" => "Экспедитор",
        "consignment_note" => "Грузоотправитель",
        "1110339" => "Грузоотправитель",
        "1110340" => "Перевозчик",
        "1110341" => "Грузополучатель",
        "1110342" => "Перевозчик",
        "1110343" => "Перевозчик",
        "1110344" => "Перевозчик",
        "1110345" => "Перевозчик",
        "1110346" => "Грузоотправитель",
        _ => "Подписант"
    };

    private static string DefaultCounterpartyRole(string? kind) => kind switch
    {
        "forwarder_assignment" => "Клиент",
        "transport_order" => "Заказчик",
        "forwarder_receipt" => "Клиент",
        "warehouse_receipt" => "Клиент",
        "consignment_note" => "Перевозчик",
        _ => "Контрагент"
    };

    /// <summary>
    /// When the status is blank or repeats the caption, only the caption is shown. "ЭТрН № 5" with
    /// status "Отозван" gives "ЭТрН № 5 · Отозван".
    /// </summary>
    private static string? FormatLastStatus(PathStageDto? last)
    {
        if (last is null)
            return null;

        return string.IsNullOrWhiteSpace(last.Status) || string.Equals(last.Status, last.Caption, StringComparison.Ordinal)
            ? last.Caption
            : last.Caption + " · " + last.Status;
    }

    private static string KindIcon(string? kind) => kind switch
    {
        "forwarder_assignment" => "📋️",
        "transport_order" => "🚛️",
        "forwarder_receipt" => "📝️",
        "warehouse_receipt" => "🏬️",
        "consignment_note" => "📄️",
        _ => "📄️"
    };

    /// <summary>
    /// A status change that carries an incoming title code is titled with that code's caption
    /// rather than a generic line.
    /// </summary>
    private static string EventTitle(EtrnEvent item, Document? document)
    {
        return item.Name switch
        {
            "Error" => "Ошибка по документу",
            "Withdrawn" => "Документ отозван",
            "Received" => ReceivedTitle(document),
            "TitleReceived" => "Появился этап: " + StageCaption(item, document),
            "StatusChanged" when !string.IsNullOrWhiteSpace(item.IncomingKnd) => TitleCaption(item.IncomingKnd, document?.StageName),
            "StatusChanged" => "Сменился статус",
            _ => "Изменение по перевозке"
        };
    }

    private static string ReceivedTitle(Document? document)
    {
        return document?.DocumentKind switch
        {
            "forwarder_assignment" => "Поступило поручение",
            "transport_order" => "Поступил заказ на перевозку",
            "forwarder_receipt" => "Поступила экспедиторская расписка",
            "warehouse_receipt" => "Поступила складская расписка",
            _ => "Поступила ЭТрН"
        };
    }

    /// <summary>
    /// The incoming title code wins. Otherwise a non-blank stage name of the document is returned
    /// through TitleCaption, else its state name, which may be null.
    /// </summary>
    private static string? StageCaption(EtrnEvent item, Document? document)
    {
        if (!string.IsNullOrWhiteSpace(item.IncomingKnd))
            return TitleCaption(item.IncomingKnd, document?.StageName);
        return !string.IsNullOrWhiteSpace(document?.StageName) ? TitleCaption(null, document!.StageName) : document?.StateName;
    }

    private static string Join(string separator, params string?[] parts)
    {
        return string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Returns null for blank names, EDO package states, and names that only repeat the caption,
    /// the kind label or "ЭТрН". Only a name that adds information survives.
    /// </summary>
    private static string? CargoStatus(Document document, string caption)
    {
        var stage = document.StageName?.Trim();
        if (string.IsNullOrWhiteSpace(stage)
            || IsEdoPackageName(stage)
            || stage.Equals(caption, StringComparison.OrdinalIgnoreCase)
            || stage.Equals(KindLabel(document.DocumentKind), StringComparison.OrdinalIgnoreCase)
            || stage.Equals("ЭТрН", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return stage;
    }

    /// <summary>
    /// Matches by case-insensitive substring, so stems cover word endings. Only "ошибка" must match
    /// the whole value.
    /// </summary>
    internal static bool IsEdoPackageName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.Contains("редактир", StringComparison.OrdinalIgnoreCase)
               || value.Contains("доставлен", StringComparison.OrdinalIgnoreCase)
               || value.Contains("отправлен", StringComparison.OrdinalIgnoreCase)
               || value.Contains("выполнение завершен", StringComparison.OrdinalIgnoreCase)
               || value.Contains("завершено успешно", StringComparison.OrdinalIgnoreCase)
               || value.Contains("завершено с проблем", StringComparison.OrdinalIgnoreCase)
               || value.Contains("есть документ", StringComparison.OrdinalIgnoreCase)
               || value.Contains("в обработке", StringComparison.OrdinalIgnoreCase)
               || value.Contains("отозван", StringComparison.OrdinalIgnoreCase)
               || value.Contains("удален", StringComparison.OrdinalIgnoreCase)
               || value.Contains("удалён", StringComparison.OrdinalIgnoreCase)
               || value.Contains("аннулир", StringComparison.OrdinalIgnoreCase)
               || value.Equals("ошибка", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the preferred value untrimmed when it is not blank.
    /// </summary>
    private static string FirstNonEmpty(string? preferred, string fallback)
    {
        return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
    }
}
