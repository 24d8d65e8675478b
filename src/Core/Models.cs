/*
 * Holds a fish pond's state and the service that lets players harvest adult fish from it in two
 * steps. ReserveHarvest checks a request and, inside one IPondStore transaction, records a
 * Reserved HarvestTicket keyed by the caller's request id. Deliver later grants that ticket's fish
 * through IAuthoritativeInventory, and only then takes them off the species' adult count. Request
 * ids make both calls safe to repeat, because a repeat returns the stored ticket instead of acting
 * again. Both steps keep MinimumAdultBreeders adults in the pond, and they count fish that are
 * reserved but not yet delivered.
 */
namespace Tallavia.FishFarming.Core;
using System;
using System.Collections.Generic;

public sealed class SpeciesStock
{
    public string SpeciesId = "";
    public int Eggs;
    public int Fry;
    public int Juveniles;
    public int Adults;
    /// <summary>
    /// A shallow copy is a full copy here, since every field is a string or an int.
    /// </summary>
    public SpeciesStock Clone() => (SpeciesStock)MemberwiseClone();
}

public sealed class PondState
{
    public string PondId = "";
    public long Revision;
    public int Feed;
    public long LastSimulatedUtcTicks;
    public Dictionary<string, SpeciesStock> Species = new(StringComparer.Ordinal);
    public Dictionary<string, HarvestTicket> Harvests = new(StringComparer.Ordinal);
    /// <summary>
    /// Deep-copies both dictionaries, so changing the clone's stock or tickets leaves this instance
    /// untouched. The new dictionaries come from the field initializers, so they keep ordinal key
    /// comparison.
    /// </summary>
    public PondState Clone()
    {
        var clone = new PondState { PondId = PondId, Revision = Revision, Feed = Feed, LastSimulatedUtcTicks = LastSimulatedUtcTicks };
        foreach (var kv in Species) clone.Species[kv.Key] = kv.Value.Clone();
        foreach (var kv in Harvests) clone.Harvests[kv.Key] = kv.Value.Clone();
        return clone;
    }
}

public sealed class HarvestTicket
{
    public string RequestId = "";
    public string PlayerId = "";
    public string SpeciesId = "";
    public int Count;
    public HarvestStatus Status;
    public long CreatedUtcTicks;
    public HarvestTicket Clone() => (HarvestTicket)MemberwiseClone();
}

/// <summary>
/// A ticket is Reserved when created and Delivered once its fish were granted.
/// </summary>
public enum HarvestStatus { Reserved, Delivered }

public sealed class HarvestResult
{
    public bool Ok;
    public string Code = "";
    public string Message = "";
    public string RequestId = "";
    public int AdultsRemaining;
    public int HarvestableNow;
    public long Revision;
    /// <summary>
    /// Only Ok, Code and Message are set, so a rejection carries an empty RequestId and zero counts
    /// and Revision.
    /// </summary>
    public static HarvestResult Reject(string code, string message) => new() { Ok = false, Code = code, Message = message };
}

public sealed class PondRules
{
    public int MinimumAdultBreeders = 2;
    public int MaxHarvestPerRequest = 100;
    public int MaxPondAdultsPerSpecies = 500;
}

/// <summary>
/// The pond's one transaction: loads the pond by id, runs the body and commits its changes as one unit.
/// </summary>
public interface IPondStore
{
    HarvestResult Execute(string pondId, Func<PondState, HarvestResult> body);
}

/// <summary>
/// GrantExactlyOnce grants at most once per grant key; false means nothing was granted.
/// </summary>
public interface IAuthoritativeInventory
{
    bool CanAccept(string playerId, string itemId, int count);
    bool GrantExactlyOnce(string playerId, string itemId, int count, string grantKey);
}

public sealed class PondService
{
    private readonly IPondStore store;
    private readonly IAuthoritativeInventory inventory;
    private readonly PondRules rules;
    /// <summary>
    /// Throws ArgumentNullException if any dependency is null, so later calls never need to check
    /// them.
    /// </summary>
    public PondService(IPondStore store, IAuthoritativeInventory inventory, PondRules rules) =>
        (this.store, this.inventory, this.rules) = (store ?? throw new ArgumentNullException(nameof(store)), inventory ?? throw new ArgumentNullException(nameof(inventory)), rules ?? throw new ArgumentNullException(nameof(rules)));

    public HarvestResult ReserveHarvest(string serverResolvedPlayerId, string pondId, string speciesId, int requestedCount, string requestId, bool withinRange, bool permitted)
    {
        // Cheap field checks run before the store is touched. They cap request ids at 128
        // characters because the id is kept as a dictionary key on the pond.
        if (string.IsNullOrWhiteSpace(serverResolvedPlayerId) || string.IsNullOrWhiteSpace(pondId) || string.IsNullOrWhiteSpace(speciesId) || string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128) return HarvestResult.Reject("BAD_REQUEST", "Invalid request fields");
        if (!withinRange || !permitted) return HarvestResult.Reject("NOT_AUTHORIZED", "Move closer or check access");
        if (requestedCount < 1 || requestedCount > rules.MaxHarvestPerRequest) return HarvestResult.Reject("BAD_COUNT", "Invalid harvest quantity");
        return store.Execute(pondId, pond =>
        {
            // The request id is the idempotency key. A retry with the same player, species and
            // count gets the stored ticket back with Ok true and no new change, while any other
            // payload under that id is rejected.
            if (pond.Harvests.TryGetValue(requestId, out var existing))
                return existing.PlayerId != serverResolvedPlayerId || existing.SpeciesId != speciesId || existing.Count != requestedCount ? HarvestResult.Reject("ID_CONFLICT", "Request ID reused with different payload") : Response(pond, existing, "ALREADY_PROCESSED", "Previous request returned");
            if (!pond.Species.TryGetValue(speciesId, out var stock)) return HarvestResult.Reject("UNKNOWN_SPECIES", "This species is not stocked");
            // Adult counts outside 0 to MaxPondAdultsPerSpecies are refused rather than reserved
            // against.
            if (stock.Adults < 0 || stock.Adults > rules.MaxPondAdultsPerSpecies) return HarvestResult.Reject("CORRUPT_STATE", "Invalid population count");
            int reserved = 0;
            // Sums the Reserved tickets for this species, so fish promised to earlier requests
            // can't be promised again. The checked addition throws OverflowException instead of
            // wrapping to a small total.
            foreach (var ticket in pond.Harvests.Values) if (ticket.SpeciesId == speciesId && ticket.Status == HarvestStatus.Reserved) reserved = checked(reserved + ticket.Count);
            // For example, with 10 adults, 2 protected breeders and 3 already reserved, 5 can be
            // harvested now, so a request for 6 is rejected.
            int harvestableNow = Math.Max(0, stock.Adults - rules.MinimumAdultBreeders - reserved);
            if (requestedCount > harvestableNow) return HarvestResult.Reject("BREEDERS_PROTECTED", "At least two adults must stay in the pond");
            var harvest = new HarvestTicket { RequestId = requestId, PlayerId = serverResolvedPlayerId, SpeciesId = speciesId, Count = requestedCount, Status = HarvestStatus.Reserved, CreatedUtcTicks = DateTime.UtcNow.Ticks };
            pond.Harvests.Add(requestId, harvest);
            // Revision goes up only on a real change. Rejections and replays leave it as it was.
            pond.Revision++;
            return Response(pond, harvest, "RESERVED", "Harvest reserved for delivery");
        });
    }

    public HarvestResult Deliver(string serverResolvedPlayerId, string pondId, string requestId, string fishItemId, bool withinRange, bool permitted)
    {
        if (!withinRange || !permitted) return HarvestResult.Reject("NOT_AUTHORIZED", "Not allowed to collect");
        if (string.IsNullOrWhiteSpace(requestId)) return HarvestResult.Reject("BAD_REQUEST", "Missing request ID");
        return store.Execute(pondId, pond =>
        {
            // A ticket that belongs to another player gets the same NOT_FOUND answer as a ticket
            // that does not exist.
            if (!pond.Harvests.TryGetValue(requestId, out var ticket) || ticket.PlayerId != serverResolvedPlayerId) return HarvestResult.Reject("NOT_FOUND", "Harvest reservation missing");
            if (ticket.Status == HarvestStatus.Delivered) return Response(pond, ticket, "ALREADY_DELIVERED", "Already delivered");
            if (ticket.Status != HarvestStatus.Reserved) return HarvestResult.Reject("CANCELLED", "Harvest was cancelled");
            // Capacity is checked first, so a full inventory fails before any grant is tried.
            if (!inventory.CanAccept(serverResolvedPlayerId, fishItemId, ticket.Count)) return HarvestResult.Reject("NO_SPACE", "Inventory has insufficient capacity");
            // The request id is the grant key, so a retried Deliver can't grant the same ticket
            // twice. On failure the ticket stays Reserved and the stock is unchanged, so the
            // player can retry.
            if (!inventory.GrantExactlyOnce(serverResolvedPlayerId, fishItemId, ticket.Count, requestId)) return HarvestResult.Reject("DELIVERY_FAILED", "Inventory grant failed; reservation retained");
            var stock = pond.Species[ticket.SpeciesId];
            // Throws rather than letting the adult count fall below the protected breeders.
            if (stock.Adults - ticket.Count < rules.MinimumAdultBreeders) throw new InvalidOperationException("Protected breeder invariant violated. Quarantine pond for repair.");
            stock.Adults -= ticket.Count;
            // Delivered tickets stay in Harvests, so later replays are still recognised, but they
            // no longer count as reserved.
            ticket.Status = HarvestStatus.Delivered;
            pond.Revision++;
            return Response(pond, ticket, "DELIVERED", "Harvest collected");
        });
    }

    public HarvestResult DepositFeed(string playerId, string pondId, string feedItemId, int amount, string requestId, bool withinRange, bool permitted, int maxFeed = 100)
    {
        if (!withinRange || !permitted) return HarvestResult.Reject("NOT_AUTHORIZED", "Not allowed to feed");
        if (amount < 1 || amount > 100 || string.IsNullOrWhiteSpace(requestId)) return HarvestResult.Reject("BAD_REQUEST", "Invalid deposit request");
        return HarvestResult.Reject("NOT_IMPLEMENTED", "Feed deposit requires a durable receipt ledger");
    }

    /// <summary>
    /// Recomputes the reserved total after any change in the transaction, so HarvestableNow
    /// reflects this call. A ticket that was just delivered is no longer subtracted.
    /// </summary>
    private HarvestResult Response(PondState pond, HarvestTicket ticket, string code, string message)
    {
        int reserved = 0;
        foreach (var item in pond.Harvests.Values) if (item.SpeciesId == ticket.SpeciesId && item.Status == HarvestStatus.Reserved) reserved += item.Count;
        var stock = pond.Species[ticket.SpeciesId];
        return new HarvestResult { Ok = true, Code = code, Message = message, RequestId = ticket.RequestId, AdultsRemaining = stock.Adults, HarvestableNow = Math.Max(0, stock.Adults - rules.MinimumAdultBreeders - reserved), Revision = pond.Revision };
    }
}
