/*
 * Keeps transfer order receipts, their tags and their line items in a local database, scoped by
 * company, and converts between REST models and flat offline rows. The converters flatten nested
 * warehouse and user objects into id and name columns, then rebuild them on the way back. Lookups
 * match on the server id, or on the local offline id when the server id is zero. Tags and items
 * point to their receipt through OfflineTransferOrderReceiveId, so a receipt must be saved first
 * to get that id. The delete methods clear receipts, tags and items together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Helpers;
using Core.Rest;
using Core.SimpleViews.RequestTransferOrder;

namespace Core.Data;

/// <summary>
/// Every method that touches BaseConn does so inside lock(locker), inherited from BaseDataAccess,
/// so calls from different threads run one at a time. The converters take no lock because they
/// touch no database.
/// </summary>
public class TransferOrderReceiveDataAccess : BaseDataAccess
{
    //Transfer Order Receives

    public TransferOrderReceiveDataAccess() { }

    /// <summary>
    /// Flattens a REST receipt into an offline row. When offlineOrder is null, a new row is created
    /// and stamped with the current company. When an existing row is passed, its CompanyId and
    /// OfflineTransferOrderReceiveId are left as they are, so the same method serves both insert
    /// and refresh. OriginWarehouse and DestinationWarehouse are read without checks and must be
    /// non-null. A missing PreparedBy, DeletedBy or CancelledBy becomes user id 0 and an empty
    /// name.
    /// </summary>
    public static TransferOrderReceiveOffline ConvertTransferOrderReceiveToOffline(
        TransferOrderReceive order,
        TransferOrderReceiveOffline offlineOrder = null
    )
    {
        if (offlineOrder == null)
        {
            offlineOrder = new TransferOrderReceiveOffline { CompanyId = App.Settings.lastcompanyid };
        }

        offlineOrder.TransferOrderId = order.TransferOrderId;
        offlineOrder.OriginWarehouseId = order.OriginWarehouse.WarehouseId;
        offlineOrder.OriginWarehouseName = order.OriginWarehouse.WarehouseName;
        offlineOrder.DestinationWarehouseId = order.DestinationWarehouse.WarehouseId;
        offlineOrder.DestinationWarehouseName = order.DestinationWarehouse.WarehouseName;
        offlineOrder.Draft = order.Draft;
        offlineOrder.Completed = order.Completed;
        // RequiredBy may be null; the null-conditional hands null to DateTimeHelper.ToFloating
        // instead of throwing here.
        offlineOrder.RequiredBy = DateTimeHelper.ToFloating(order.RequiredBy?.DateTime);
        offlineOrder.CreatedDate = order.CreatedDate;
        offlineOrder.PreparedByUserId = order.PreparedBy == null ? 0 : order.PreparedBy.UserId;
        offlineOrder.PreparedByUserName = order.PreparedBy == null ? "" : order.PreparedBy.UserName;
        offlineOrder.PreparedDate = order.PreparedDate;
        offlineOrder.ShipVia = order.ShipVia;
        offlineOrder.Deleted = order.Deleted;
        offlineOrder.DeletedByUserId = order.DeletedBy == null ? 0 : order.DeletedBy.UserId;
        offlineOrder.DeletedByUserName = order.DeletedBy == null ? "" : order.DeletedBy.UserName;
        offlineOrder.DeletedDate = order.DeletedDate;
        offlineOrder.Cancelled = order.Cancelled;
        offlineOrder.CancelledByUserId = order.CancelledBy == null ? 0 : order.CancelledBy.UserId;
        offlineOrder.CancelledByUserName = order.CancelledBy == null ? "" : order.CancelledBy.UserName;
        offlineOrder.CancelledDate = order.CancelledDate;
        offlineOrder.CancelledReason = order.CancelledReason;
        offlineOrder.Notes = order.Notes;
        offlineOrder.Shipped = order.Shipped;
        return offlineOrder;
    }

    /// <summary>
    /// Rebuilds the nested warehouse and user objects from flat columns. A user object is created
    /// in every case, so a receipt stored without a preparer comes back with a PreparedBy whose
    /// UserId is 0 and whose UserName is empty, not null. The same holds for DeletedBy and
    /// CancelledBy, so test the id rather than null. The local OfflineTransferOrderReceiveId is
    /// carried over so the REST object can be matched back to its row.
    /// </summary>
    public static TransferOrderReceive ConvertOfflineTransferOrderReceiveToRest(
        TransferOrderReceiveOffline order
    )
    {
        return new TransferOrderReceive
        {
            TransferOrderId = order.TransferOrderId,
            OriginWarehouse = new WarehouseMiniNewRest
            {
                WarehouseId = order.OriginWarehouseId,
                WarehouseName = order.OriginWarehouseName
            },
            DestinationWarehouse = new WarehouseMiniNewRest
            {
                WarehouseId = order.DestinationWarehouseId,
                WarehouseName = order.DestinationWarehouseName
            },
            Draft = order.Draft,
            Completed = order.Completed,
            RequiredBy = order.RequiredBy,
            CreatedDate = order.CreatedDate,
            PreparedBy = new UserMiniNewRest
            {
                UserId = order.PreparedByUserId,
                UserName = order.PreparedByUserName
            },
            PreparedDate = order.PreparedDate,
            ShipVia = order.ShipVia,
            Deleted = order.Deleted,
            DeletedBy = new UserMiniNewRest
            {
                UserId = order.DeletedByUserId,
                UserName = order.DeletedByUserName
            },
            DeletedDate = order.DeletedDate,
            Cancelled = order.Cancelled,
            CancelledBy = new UserMiniNewRest
            {
                UserId = order.CancelledByUserId,
                UserName = order.CancelledByUserName
            },
            CancelledDate = order.CancelledDate,
            CancelledReason = order.CancelledReason,
            Notes = order.Notes,
            OfflineTransferOrderReceiveId = order.OfflineTransferOrderReceiveId,
            Shipped = order.Shipped
        };
    }

    /// <summary>
    /// Looks up one receipt row for a company. A transferOrderId of 0 means the receipt has no
    /// server id, so the lookup switches to the local id. For example, (0, 5, 12) queries
    /// OfflineTransferOrderReceiveId = 12, while (340, 5) queries TransferOrderId = 340 and ignores
    /// the third argument. FirstOrDefault returns null when nothing matches.
    /// </summary>
    public static TransferOrderReceiveOffline GetOfflineTransferOrderReceive(
        int transferOrderId,
        int companyId,
        int offlineTransferOrderid = 0
    )
    {
        var offlineIdString =
            transferOrderId == 0
                ? "OfflineTransferOrderReceiveId = ?"
                : "TransferOrderId = ?";
        // The chosen id is bound to the first placeholder, which matches whichever column text was
        // picked above.
        var idValue = transferOrderId == 0 ? offlineTransferOrderid : transferOrderId;
        lock (locker)
        {
            // Only the fixed column clause is interpolated into the text; the values are bound as
            // parameters.
            var queryStr =
                $"select * from transferorderreceiveoffline where {offlineIdString} and "
                + "CompanyId = ?";
            return BaseConn.Query<TransferOrderReceiveOffline>(queryStr, idValue, companyId).FirstOrDefault();
        }
    }

    public static List<TransferOrderReceiveOffline> GetOfflineTransferOrderReceives(int companyId)
    {
        lock (locker)
        {
            var queryStr = "select * from transferorderreceiveoffline where " + "CompanyId = ?";
            var orders = BaseConn.Query<TransferOrderReceiveOffline>(queryStr, companyId);
            return orders;
        }
    }

    /// <summary>
    /// Builds the receive list for one destination warehouse from two sources: local receipts that
    /// are neither cancelled nor completed, and locally stored transfer order requests. Each row
    /// fills one of the two offline ids and sets the other to 0, which tells the caller which table
    /// the row came from. UNION ALL keeps any duplicate rows.
    /// </summary>
    public static List<RequestTransferOrderRowVm> GetSimpleOfflineTransferOrders(int companyId, int destinationWarehouseId)
    {
        lock (locker)
        {
            var queryStr = @"SELECT 
    OfflineTransferOrderReceiveId, 
    0 as OfflineTransferOrderRequestId,
    TransferOrderId, 
    OriginWarehouseId, 
    OriginWarehouseName, 
    RequiredBy, 
    Notes as Note
FROM transferorderreceiveoffline 
WHERE CompanyId = ? AND DestinationWarehouseId = ?
    AND Cancelled = 0 AND Completed = 0

UNION ALL

SELECT 
    0 as OfflineTransferOrderReceiveId,
    offlineTransferOrderRequestId as OfflineTransferOrderRequestId, 
    transferOrderId as TransferOrderId, 
    originWarehouseId as OriginWarehouseId, 
    originWarehouseName as OriginWarehouseName, 
    requiredBy as RequiredBy, 
    note as Note
FROM offlinetransferorderrequest 
WHERE companyId = ? AND destinationWarehouseId = ?";
            // The company and warehouse are passed twice because each half of the union has its
            // own pair of placeholders, in that order.
            var orders = BaseConn.Query<RequestTransferOrderRowVm>(queryStr, companyId, destinationWarehouseId, companyId, destinationWarehouseId);
            return orders;
        }
    }

    /// <summary>
    /// Runs the same union as GetSimpleOfflineTransferOrders, cut to one page. page is zero-based:
    /// page 2 with pageSize 20 gives offset 40, which returns combined rows 41 to 60. LIMIT and
    /// OFFSET apply to the whole union, not to each half, so one page can mix receipts and
    /// requests.
    /// </summary>
    public static List<RequestTransferOrderRowVm> GetSimpleOfflineTransferOrdersPaged(int companyId, int destinationWarehouseId, int page, int pageSize)
    {
        lock (locker)
        {
            var offset = page * pageSize;
            var queryStr = @"SELECT 
    OfflineTransferOrderReceiveId, 
    0 as OfflineTransferOrderRequestId,
    TransferOrderId, 
    OriginWarehouseId, 
    OriginWarehouseName, 
    RequiredBy, 
    Notes as Note
FROM transferorderreceiveoffline 
WHERE CompanyId = ? AND DestinationWarehouseId = ?
    AND Cancelled = 0 AND Completed = 0

UNION ALL

SELECT 
    0 as OfflineTransferOrderReceiveId,
    offlineTransferOrderRequestId as OfflineTransferOrderRequestId, 
    transferOrderId as TransferOrderId, 
    originWarehouseId as OriginWarehouseId, 
    originWarehouseName as OriginWarehouseName, 
    requiredBy as RequiredBy, 
    note as Note
FROM offlinetransferorderrequest 
WHERE companyId = ? AND destinationWarehouseId = ?

LIMIT ? OFFSET ?";
            // pageSize and offset come last to match LIMIT ? OFFSET ? at the end of the query.
            var orders = BaseConn.Query<RequestTransferOrderRowVm>(queryStr, companyId, destinationWarehouseId, companyId, destinationWarehouseId, pageSize, offset);
            return orders;
        }
    }

    /// <summary>
    /// Unlike the simple lists, this keeps cancelled and completed receipts and returns full REST
    /// objects. An unknown company or warehouse gives an empty list.
    /// </summary>
    public static List<TransferOrderReceive> GetTransferOrderReceives(int companyId, int destinationWarehouseId)
    {
        var transferOrderReceives = new List<TransferOrderReceive>();

        lock (locker)
        {
            var transferOrderReceiveOffline = BaseConn.Query<TransferOrderReceiveOffline>(
                "select * from transferorderreceiveoffline where CompanyId = ? and DestinationWarehouseId = ?",
                companyId,
                destinationWarehouseId
            );
            foreach (var order in transferOrderReceiveOffline)
            {
                transferOrderReceives.Add(ConvertOfflineTransferOrderReceiveToRest(order));
            }
        }

        return transferOrderReceives;
    }

    /// <summary>
    /// Inserts receipt rows in slices of 100 inside one transaction, so a failure partway through
    /// leaves none of the slices stored. For example, 250 rows go in as 100, 100 and 50.
    /// </summary>
    public static void SaveTransferOrderReceives(List<TransferOrderReceiveOffline> orders)
    {
        lock (locker)
        {
            BaseConn.RunInTransaction(() =>
            {
                for (int index = 0; index < orders.Count; index += 100)
                {
                    var batch = orders.Skip(index).Take(100).ToList();
                    BaseConn.InsertAll(batch, true);
                }
            });
        }
    }
    
    /// <summary>
    /// Inserts tags first, then items, in slices of 100, all inside one transaction. An empty list
    /// skips its loop. The rows must already carry their OfflineTransferOrderReceiveId, because
    /// this method does not set it.
    /// </summary>
    public static void SaveTagsAndItemsForTransferOrderReceive(List<TagOffline> tags, List<TransferOrderItemReceiveOffline> items)
    {
        lock (locker)
        {
            BaseConn.RunInTransaction(() =>
            {
                for (int index = 0; index < tags.Count; index += 100)
                {
                    var batch = tags.Skip(index).Take(100).ToList();
                    BaseConn.InsertAll(batch, true);
                }

                for (int index = 0; index < items.Count; index += 100)
                {
                    var batch = items.Skip(index).Take(100).ToList();
                    BaseConn.InsertAll(batch, true);
                }
            });
        }
    }

    /// <summary>
    /// Converts and inserts a new row, then reads OfflineTransferOrderReceiveId from the same
    /// object after Insert. The caller receives the key the insert wrote back and uses it to link
    /// tags and items.
    /// </summary>
    public static int SaveTransferOrderReceive(TransferOrderReceive order)
    {
        lock (locker)
        {
            var offlineOrder = ConvertTransferOrderReceiveToOffline(order);
            BaseConn.Insert(offlineOrder);
            return offlineOrder.OfflineTransferOrderReceiveId;
        }
    }

    public static void UpdateTransferOrderReceive(
        TransferOrderReceiveOffline transferOrderReceiveOffline
    )
    {
        lock (locker)
        {
            // Writes the whole row back, matched by its key. The row should therefore come from
            // one of the queries here, which load that key.
            BaseConn.Update(transferOrderReceiveOffline);
        }
    }

    //Tags

    public static Tag ConvertOfflineTagToRest(TagOffline tagOffline)
    {
        // Only the id, name and note carry over; the company and receipt links stay on the offline
        // row.
        return new Tag
        {
            TagId = tagOffline.TagId,
            Name = tagOffline.Name,
            Note = tagOffline.Note,
        };
    }

    /// <summary>
    /// Finds one tag of a receipt. With a nonzero tagId, only the server id is matched. With tagId
    /// 0, the query also filters on OfflineTagId, so (0, 5, 12, 7) matches TagId = 0 and
    /// OfflineTagId = 7. First() throws InvalidOperationException when no row matches.
    /// </summary>
    public static TagOffline GetOfflineTag(
        int tagId,
        int companyId,
        int offlineTransferOrderReceiveId,
        int offlineTagId = 0
    )
    {
        var offlineIdString = tagId == 0 ? "and OfflineTagId = ?" : "";
        // The number of arguments must match the placeholders: four when the OfflineTagId clause
        // is appended, three otherwise.
        var args = tagId == 0
            ? new object[] { tagId, companyId, offlineTransferOrderReceiveId, offlineTagId }
            : new object[] { tagId, companyId, offlineTransferOrderReceiveId };

        lock (locker)
        {
            var queryStr =
                "select * "
                + "from tagoffline "
                + $"where TagId = ? and CompanyId = ? and OfflineTransferOrderReceiveId = ? {offlineIdString}";
            return BaseConn.Query<TagOffline>(queryStr, args).First();
        }
    }

    /// <summary>
    /// Returns REST tags for one receipt of one company; an unknown id gives an empty list.
    /// </summary>
    public static List<Tag> GetTagsForTransferOrderReceive(int companyId, int offlineTransferOrderReceiveId)
    {
        lock (locker)
        {
            var tags = new List<Tag>();
            var tagOffline = BaseConn.Query<TagOffline>(
                "select * "
                    + "from tagoffline "
                    + "where CompanyId = ? and OfflineTransferOrderReceiveId = ?",
                companyId,
                offlineTransferOrderReceiveId
            );
            foreach (var tag in tagOffline)
            {
                tags.Add(ConvertOfflineTagToRest(tag));
            }

            return tags;
        }
    }

    /// <summary>
    /// Uses the same pattern as ConvertTransferOrderReceiveToOffline. The receipt link and company
    /// are set only on a newly created tag, so an existing tag passed in keeps its own links.
    /// </summary>
    public static TagOffline ConvertTagToOffline(Tag tag, int offlineTransferOrderReceiveId, TagOffline offlineTag = null)
    {
        if (offlineTag == null)
        {
            offlineTag = new TagOffline
            {
                OfflineTransferOrderReceiveId = offlineTransferOrderReceiveId,
                CompanyId = App.Settings.lastcompanyid
            };
        }

        offlineTag.TagId = tag.TagId;
        offlineTag.Name = tag.Name;
        offlineTag.Note = tag.Note;
        return offlineTag;
    }

    /// <summary>
    /// Unlike SaveTagsAndItemsForTransferOrderReceive, each slice of 100 gets its own transaction.
    /// If a later slice fails, the earlier slices stay stored.
    /// </summary>
    public static void SaveTagsOffline(List<TagOffline> tags)
    {
        int batchSize = 100;
        lock (locker)
        {
            for (int i = 0; i < tags.Count; i += batchSize)
            {
                var batch = tags.Skip(i).Take(batchSize).ToList();
                BaseConn.RunInTransaction(() =>
                {
                    BaseConn.InsertAll(batch, true);
                });
            }
        }
    }

    public static void SaveTagOffline(Tag tag, int offlineTransferOrderReceiveId)
    {
        // Conversion happens before the lock because it reads only the tag and the settings.
        var offlineTag = ConvertTagToOffline(tag, offlineTransferOrderReceiveId);

        lock (locker)
        {
            BaseConn.Insert(offlineTag);
        }
    }

    public static void UpdateTag(TagOffline tag)
    {
        lock (locker)
        {
            BaseConn.Update(tag);
        }
    }

    //Items

    public static TransferOrderItemReceiveExtra ConvertOfflineTransferOrderItemReceiveToRest(
        TransferOrderItemReceiveOffline order
    )
    {
        // A null or empty SerialNumbers becomes "". The offline item id is copied into both
        // OfflineTransferOrderItemId and offlineTransferOrderItemId. OfflineTransferOrderId
        // receives the receipt's local id.
        return new TransferOrderItemReceiveExtra(null)
        {
            TransferOrderItemId = order.TransferOrderItemId,
            ItemId = order.ItemId,
            Sku = order.Sku,
            Description = order.Description,
            Quantity = order.Quantity,
            UOM = order.UOM,
            AllocatedQuantity = order.AllocatedQuantity,
            PickedQuantity = order.PickedQuantity,
            DeliveredQuantity = order.DeliveredQuantity,
            ReceivedQuantity = order.ReceivedQuantity,
            SerialNumbers = string.IsNullOrEmpty(order.SerialNumbers) ? "" : order.SerialNumbers,
            OfflineTransferOrderItemId = order.OfflineTransferOrderItemId,
            OfflineTransferOrderId = order.OfflineTransferOrderReceiveId,
            LocationId = order.LocationId,
            offlineTransferOrderItemId = order.OfflineTransferOrderItemId,
            ShippedCount = order.ShippedCount
        };
    }

    /// <summary>
    /// Uses the same id switch as GetOfflineTransferOrderReceive: a transferOrderItemId of 0 means
    /// the lookup uses the local item id. The result is also filtered by company and receipt.
    /// Unlike the receipt lookup, First() throws when nothing matches instead of returning null.
    /// </summary>
    public static TransferOrderItemReceiveOffline GetTransferOrderItemReceive(
        int transferOrderItemId,
        int companyId,
        int offlineTransferOrderReceiveId,
        int offlineTransferOrderItemId = 0
    )
    {
        var offlineIdString =
            transferOrderItemId == 0
                ? "OfflineTransferOrderItemId = ?"
                : "TransferOrderItemId = ?";
        var idValue = transferOrderItemId == 0 ? offlineTransferOrderItemId : transferOrderItemId;

        lock (locker)
        {
            var queryStr =
                "select * "
                + "from transferorderitemreceiveoffline "
                + $"where {offlineIdString} and CompanyId = ? and OfflineTransferOrderReceiveId = ?";
            var item = BaseConn.Query<TransferOrderItemReceiveOffline>(queryStr, idValue, companyId, offlineTransferOrderReceiveId).First();
            return item;
        }
    }

    //Just the offline objects
    public static List<TransferOrderItemReceiveOffline> GetOfflineTransferOrderItemReceives(int companyId, int offlineTransferOrderReceiveId)
    {
        lock (locker)
        {
            // The raw rows keep their keys, which UpdateTransferOrderItemReceive and
            // UpdateTransferOrderItemReceives need.
            var queryStr = "select * " + "from transferorderitemreceiveoffline " + "where CompanyId = ? and OfflineTransferOrderReceiveId = ?";
            var items = BaseConn.Query<TransferOrderItemReceiveOffline>(queryStr, companyId, offlineTransferOrderReceiveId);
            return items;
        }
    }

    /// <summary>
    /// isReceive picks the table pair. offlineId is the receipt's OfflineTransferOrderReceiveId
    /// when true and the request's offlineTransferOrderRequestId when false. The left join keeps
    /// items whose header row is missing, with OriginId and DestinationId then null. The request
    /// branch does not select the item ids, so those fields keep their defaults. No company filter
    /// applies here.
    /// </summary>
    public static List<RequestTransferOrderDetailsRowVm> GetItemsForTransferOrder(int offlineId, bool isReceive)
    {
        lock (locker)
        {
            var queryStr = isReceive ? @"SELECT toi.ItemId, toi.Sku, toi.Description, toi.Quantity as RequestedQuantity, tor.OriginWarehouseId as OriginId, tor.DestinationWarehouseId as DestinationId, 
toi.TransferOrderItemId, toi.OfflineTransferOrderItemId as OfflineTransferOrderReceiveItemId
FROM transferorderitemreceiveoffline toi
left join transferorderreceiveoffline tor on toi.OfflineTransferOrderReceiveId = tor.OfflineTransferOrderReceiveId
WHERE toi.OfflineTransferOrderReceiveId = ?" : @"SELECT toi.imasterid as ItemId, toi.sku as Sku, toi.description as Description, toi.requestCount as RequestedQuantity, tor.originWarehouseId as OriginId, tor.destinationWarehouseId as DestinationId
FROM offlinetransferorderrequestitems toi
left join offlinetransferorderrequest tor on toi.offlineTransferOrderRequestId = tor.offlineTransferOrderRequestId
WHERE toi.offlineTransferOrderRequestId = ?";
            var items = BaseConn.Query<RequestTransferOrderDetailsRowVm>(queryStr, offlineId);
            return items;
        }
    }

    /// <summary>
    /// Runs the same query as GetExtendedTransferOrderItemReceives. Each element is built as a
    /// TransferOrderItemReceiveExtra and stored under the base type.
    /// </summary>
    public static List<Core.Rest.TransferOrderItemReceive> GetTransferOrderItemReceives(int companyId, int offlineTransferOrderReceiveId)
    {
        lock (locker)
        {
            var Items = new List<Core.Rest.TransferOrderItemReceive>();
            var queryStr = "select * " + "from transferorderitemreceiveoffline " + "where CompanyId = ? and OfflineTransferOrderReceiveId = ?";
            var offlineItems = BaseConn.Query<TransferOrderItemReceiveOffline>(queryStr, companyId, offlineTransferOrderReceiveId);
            foreach (var item in offlineItems)
            {
                Items.Add(ConvertOfflineTransferOrderItemReceiveToRest(item));
            }

            return Items;
        }
    }

    /// <summary>
    /// Returns the same rows typed as TransferOrderItemReceiveExtra, for callers that need the
    /// offline ids and ShippedCount without casting.
    /// </summary>
    public static List<Core.Rest.TransferOrderItemReceiveExtra> GetExtendedTransferOrderItemReceives(int companyId, int offlineTransferOrderReceiveId)
    {
        lock (locker)
        {
            var Items = new List<Core.Rest.TransferOrderItemReceiveExtra>();
            var queryStr = "select * " + "from transferorderitemreceiveoffline " + "where CompanyId = ? and OfflineTransferOrderReceiveId = ?";
            var offlineItems = BaseConn.Query<TransferOrderItemReceiveOffline>(queryStr, companyId, offlineTransferOrderReceiveId);
            foreach (var item in offlineItems)
            {
                Items.Add(ConvertOfflineTransferOrderItemReceiveToRest(item));
            }

            return Items;
        }
    }

    /// <summary>
    /// Most fields are overwritten, but DeliveredQuantity and ReceivedQuantity are added to the
    /// values already on offlineItem. For example, an existing row with ReceivedQuantity 3 and an
    /// item carrying 2 ends at 5, so the incoming item should hold only the new amount. On a newly
    /// created row, they add to the new object's starting values.
    /// </summary>
    public static TransferOrderItemReceiveOffline ConvertTransferOrderItemReceiveToOffline(
        TransferOrderItemReceiveExtra item,
        int offlineTransferOrderReceiveId,
        TransferOrderItemReceiveOffline offlineItem = null
    )
    {
        if (offlineItem == null)
        {
            offlineItem = new TransferOrderItemReceiveOffline
            {
                OfflineTransferOrderReceiveId = offlineTransferOrderReceiveId,
                CompanyId = App.Settings.lastcompanyid
            };
        }

        offlineItem.TransferOrderItemId = item.TransferOrderItemId;
        offlineItem.ItemId = item.ItemId;
        offlineItem.Sku = item.Sku;
        offlineItem.Description = item.Description;
        offlineItem.Quantity = item.Quantity;
        offlineItem.UOM = item.UOM;
        offlineItem.AllocatedQuantity = item.AllocatedQuantity;
        offlineItem.PickedQuantity = item.PickedQuantity;
        offlineItem.DeliveredQuantity += item.DeliveredQuantity;
        offlineItem.ReceivedQuantity += item.ReceivedQuantity;
        offlineItem.SerialNumbers = item.SerialNumbers;
        offlineItem.LocationId = item.LocationId;
        offlineItem.ShippedCount = item.ShippedCount;
        return offlineItem;
    }

    /// <summary>
    /// Like SaveTagsOffline, each slice of 100 commits in its own transaction, so a failure keeps
    /// the earlier slices.
    /// </summary>
    public static void SaveTransferOrderItemsReceive(List<TransferOrderItemReceiveOffline> items)
    {
        int batchSize = 100;
        lock (locker)
        {
            for (int i = 0; i < items.Count; i += batchSize)
            {
                var batch = items.Skip(i).Take(batchSize).ToList();
                BaseConn.RunInTransaction(() =>
                {
                    BaseConn.InsertAll(batch, true);
                });
            }
        }
    }

    public static void SaveTransferOrderItemReceive(TransferOrderItemReceiveExtra item, int offlineTransferOrderReceiveId)
    {
        // The receipt id is set only because a new row is created here. The item quantities are
        // added to that new row's starting values.
        var offlineItem = ConvertTransferOrderItemReceiveToOffline(item, offlineTransferOrderReceiveId);

        lock (locker)
        {
            BaseConn.Insert(offlineItem);
        }
    }

    public static void UpdateTransferOrderItemReceive(TransferOrderItemReceiveOffline item)
    {
        lock (locker)
        {
            BaseConn.Update(item);
        }
    }

    public static void UpdateTransferOrderItemReceives(List<TransferOrderItemReceiveOffline> items)
    {
        lock (locker)
        {
            // Updates every row in the list in a single UpdateAll call, each matched by its key.
            BaseConn.UpdateAll(items);
        }
    }

    //delete
    public static void DeleteTransferOrderReceiveData(int companyId, int offlineTransferOrderReceiveId)
    {
        lock (locker)
        {
            // Removes the receipt, then its tags, then its items, all matched on company and local
            // receipt id. Each statement runs as a separate call.
            BaseConn.Query<TransferOrderReceiveOffline>("delete from transferorderreceiveoffline where CompanyId = ? and OfflineTransferOrderReceiveId = ?", companyId, offlineTransferOrderReceiveId);
            BaseConn.Query<TagOffline>("delete from tagoffline where CompanyId = ? and OfflineTransferOrderReceiveId = ?", companyId, offlineTransferOrderReceiveId);
            BaseConn.Query<TransferOrderItemReceiveOffline>("delete from transferorderitemreceiveoffline where CompanyId = ? and OfflineTransferOrderReceiveId = ?", companyId, offlineTransferOrderReceiveId);
        }
    }
    
    public static void DeleteTransferOrderItemReceiveData(int companyId, int offlineTransferOrderReceiveId, int OfflineTransferOrderItemId)
    {
        lock (locker)
        {
            // Removes a single item, matched by its local item id within the receipt and company;
            // the server TransferOrderItemId is not used.
            BaseConn.Query<TransferOrderItemReceiveOffline>("delete from transferorderitemreceiveoffline where CompanyId = ? and OfflineTransferOrderReceiveId = ? and OfflineTransferOrderItemId = ?", companyId, offlineTransferOrderReceiveId, OfflineTransferOrderItemId);
        }
    }

    public static void DeleteAllTransferOrderReceiveData()
    {
        lock (locker)
        {
            // Clears all three tables for the company in App.Settings.lastcompanyid only; rows of
            // other companies stay.
            BaseConn.Query<TransferOrderReceiveOffline>($"delete from transferorderreceiveoffline where CompanyId = ?", App.Settings.lastcompanyid);
            BaseConn.Query<TagOffline>($"delete from tagoffline where CompanyId = ?", App.Settings.lastcompanyid);
            BaseConn.Query<TransferOrderItemReceiveOffline>($"delete from transferorderitemreceiveoffline where CompanyId = ?", App.Settings.lastcompanyid);

        }
    }
}
