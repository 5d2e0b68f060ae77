/*
 * Defines role code strings and checks whether a set of roles grants a permission. Most checks
 * take a role list and return true if any entry's rolecode equals one of the codes that check
 * accepts. Every check accepts AdminRoleCode. Two checks instead load the logged-in user's roles
 * through UserDataAccess.GetAllUserRoles, so they need App.LoggedInUser to be set.
 */
using Core.Data;

namespace Core
{
    public static class UserRoleManager
    {
		#region Role Codes
		/// <summary>
		/// These codes are compared with == against Roles.rolecode, which is an ordinal,
		/// case-sensitive match, so "admin" would not match "ADMIN".
		/// </summary>
		public const string TransferRoleCode           = "TRANSFER";
        public const string AdminRoleCode              = "ADMIN";                
        public const string EldeliaRoleCode            = "UBIQ";                  
        public const string AccountOwnerRoleCode       = "ACCTOWNER";             
        public const string ManagerRoleCode            = "MANAGER";             
        public const string BuyerRoleCode              = "BUYER";               
        public const string ReceiveRoleCode            = "RECEIVE";
        public const string PickerRoleCode             = "PICK";              
        public const string PutawayRoleCode            = "PUTAWAY";             
        public const string ApproverRoleCode           = "APPROVER";           
        public const string StockRoleCode              = "STOCK";             
        public const string SalesRoleCode              = "SALES";             
        public const string CreateOrdersRoleCode       = "CREATEORD";         
        public const string ViewOrdersRoleCode         = "VIEWORD";
        public const string AssemblyRoleCode           = "ASSEMBLY";
        public const string AllocateRoleCode           = "ALLOCATE";
        public const string MobileRoleCode             = "MOBILE";
        public const string PackRoleCode               = "PACK";
        public const string ShipRoleCode               = "SHIP";
        public const string IssueRoleCode              = "ISSUE";
        public const string KitAdminRoleCode           = "KITITEM";
        public const string VendorCatalogRoleCode      = "VENDCAT";
        public const string VenderRoleCode             = "VENDOR";
        public const string OperationGroupRoleCode     = "OPGRP";
        public const string AdministrationGroupRoleCode = "ADMINGRP";

        public const string ItemAdminRoleCode          = "ITEMADMIN";
        public const string ItemAdminInternalDetailRoleCode = "ITEMINT";
        public const string ItemAdminSalesDetailRoleCode = "ITEMSALE";
        public const string ItemAdminImageRoleCode     = "ITEMIMAGE";
        public const string ItemAdminAddRoleCode       = "ITEMADD";
        public const string ItemAdminEditRoleCode      = "ITEMEDIT";
        public const string ItemAdminAssemblyRoleCode  = "ITEMASSEMB";

        public const string CustomerAdminRoleCode      = "CUSTADMIN";
        public const string CustomerRoleCode           = "CUST";

        public const string DaemonRoleCode             = "SYSTEM";
        public const string ImporterRoleCode           = "IMPORT";
        public const string ExporterRoleCode           = "EXPORT";
        public const string DataImporterRoleCode       = "DATAIMPORTER";

        public const string ViewInventoryRoleCode      = "VIEWINV";
        public const string ViewShippedRoleCode        = "VIEWSHIPPD";
        public const string ReportManagerRoleCode      = "REPMAN";
        public const string InboundsReportRoleCode     = "INBREP";
        public const string PurchasingReportsRoleCode  = "PURREP";
        public const string InventoryReportsRoleCode   = "INVREP";
        public const string OrderFullfillmentReportsRoleCode = "FULREP";
        public const string ShipmentsReportRoleCode    = "SHIPREP";
        public const string ClientChargesEditRoleCode  = "EDITCHARGE";
        public const string ClientChargesAddRoleCode   = "ADDCHARGE";
        public const string ClientChargesViewRoleCode  = "VIEWCHARGE";
        public const string AdminReportsRoleCode       = "ADMINREP";
		public const string AdminIntegrationsRoleCode   = "MNGINTGR";

		public const string BuyerEditUFRoleCode        = "BUYEDITUFS";

        public const string ViewInvStockRoleCode       = "VIEWINSTCK";
        public const string ViewInvLocationRoleCode    = "VIEWINVLOC";
        public const string ViewInvSupplierRoleCode    = "VIEWINVSUP";
        public const string ViewInvParRoleCode         = "VIEWINVPAR";
        public const string ViewInvKitsRoleCode        = "VIEWINVKIT";
        public const string ViewInvAssemblyRoleCode    = "VIEWINVASS";
        public const string ViewInvWarehousesRoleCode  = "VIEWINVWHS";

        public const string ManageCycleCountClaimRoleCode  = "MNGCCLAIMS";

        #endregion 

        /// <summary>
        /// Admin, operation group, manager or receive. An empty list returns false, and a null list
        /// throws.
        /// </summary>
        public static bool CheckReceiveRole(List<Data.Roles> userRoles)
        {
            var roleExists = userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ManagerRoleCode || r.rolecode == ReceiveRoleCode);
            return roleExists;
        }

        /// <summary>
        /// Only the admin or mobile codes allow a warehouse change; manager does not.
        /// </summary>
        public static bool CheckChangeWarehouse(List<Data.Roles> userRoles)
        {
            var roleExists = userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == MobileRoleCode);
            return roleExists;
        }

        /// <summary>
        /// Admin, operation group or approver; manager does not qualify here, unlike the receive
        /// and picker checks.
        /// </summary>
        public static bool CheckAuthorizeAdjustmentsRole(List<Data.Roles> userRoles)
        {
            var roleExists = userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ApproverRoleCode);
            return roleExists;
        }

        /// <summary>
        /// The widest check, with eleven accepted codes including customer, buyer, allocate and
        /// putaway. For example, a list holding only CUST returns true.
        /// </summary>
        public static bool CheckViewInventoryRole(List<Data.Roles> userRoles)
        {
            var roleExists = userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ManagerRoleCode || r.rolecode == ApproverRoleCode || r.rolecode == StockRoleCode || r.rolecode == ViewInventoryRoleCode || r.rolecode == AllocateRoleCode || r.rolecode == PickerRoleCode || r.rolecode == BuyerRoleCode || r.rolecode == CustomerRoleCode || r.rolecode == PutawayRoleCode);
            return roleExists;
        }

        /// <summary>
        /// Admin, operation group, manager or picker.
        /// </summary>
        public static bool CheckPickerRole (List<Data.Roles> userRoles)
        {
            var roleExists = userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ManagerRoleCode || r.rolecode == PickerRoleCode);
            return roleExists;
        }

        /// <summary>
        /// The picker check's admin, operation group and manager codes, plus approver and stock
        /// instead of picker.
        /// </summary>
        public static bool CheckStockTakerRole(List<Data.Roles> userRoles)
        {
            var roleExists = userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == ManagerRoleCode || r.rolecode == ApproverRoleCode || r.rolecode == StockRoleCode);
            return roleExists;
        }

        /// <summary>
        /// Reads the roles of App.LoggedInUser.userid rather than taking a list, so it throws when
        /// no user is logged in. Only admin or approver pass; operation group does not, unlike
        /// CheckAuthorizeAdjustmentsRole.
        /// </summary>
        public static bool CheckStockAdjustmentRole()
        {
            var roleExists = Data.UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid).Exists(r => r.rolecode == AdminRoleCode || r.rolecode == ApproverRoleCode);
            return roleExists;
        }

        /// <summary>
        /// Admin, operation group or transfer.
        /// </summary>
        public static bool CheckTransferRole(List<Roles> userRoles)
        {
            var roleExists = userRoles.Exists(r => r.rolecode == AdminRoleCode || r.rolecode == OperationGroupRoleCode || r.rolecode == TransferRoleCode);
            return roleExists;
        }

		/// <summary>
		/// Same lookup as CheckStockAdjustmentRole, with the same need for a logged-in user; admin
		/// or the cycle count claim code pass.
		/// </summary>
		public static bool CheckManageCycleCountClaimRole()
		{
            var roleExists = Data.UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid).Exists(r => r.rolecode == AdminRoleCode  || r.rolecode == ManageCycleCountClaimRoleCode);
			return roleExists;
		}
	}
}
