/*
 * Builds the app's main tab bar from the user's access settings in UserCache, and keeps tab badges
 * current through MessagingCenter. The constructor runs Init in a fixed order. SetModuleTabs fills
 * CurrentModules and Children in step, so a module's position in CurrentModules is its tab index.
 * Then the requested tab is selected, the work-order badge is set, and the page subscribes to
 * badge messages. Other code calls the static SetModuleBadge, which broadcasts to every subscribed
 * instance. Dispose removes the subscription, so callers must call it when they drop the page.
 */
using FM.Common.Caching;
using FM.Common.Views;
using System;
using System.Collections.Generic;
using Common.Controls;
using Common.Utilities;
using Xamarin.Forms;

namespace FMApp.Common.Views
{
    public class ModulesTabbedPage : ExtendedTabbedPage
    {
        /// <summary>
        /// Message name shared by SetModuleBadge's Send and the Subscribe/Unsubscribe calls, so all
        /// three must use this same constant.
        /// </summary>
        private const string CHANGE_BADGE = "ChangeTabBagde";
        public enum Module
        {
            WorkOrders,
            Drawings,
            Assets,
            More
        }

        /// <summary>
        /// Entry i is the module shown in tab i. TryGetModuleTabIndex depends on this ordering.
        /// </summary>
        readonly List<Module> CurrentModules = new List<Module>();

        /// <summary>
        /// Valid only while CurrentTab is an index into CurrentModules. The list is never empty,
        /// because More is always added.
        /// </summary>
        private Module CurrentModule => CurrentModules[CurrentTab];

        /// <summary>
        /// Each of these getters builds a new page and navigation wrapper on every read, so every
        /// call to SetModuleTabs creates fresh tab pages.
        /// </summary>
        private Page PreventiveMaintenancePage =>
            new ExtendedNavigationPage(new PreventiveMaintenance.Views.PMMainPage())
            {
                Title = L.T("Work orders"),
                Icon = "TabPreventitiveMaintenanceSelected.png"
            };

        private Page LocationsPage =>
            new ExtendedNavigationPage(new LocationPage())
            {
                Title = L.T("Locations"),
                Icon = "LocationPin.png"
            };

        private Page AssetsPage =>
            new ExtendedNavigationPage(new Assets.Views.AssetMainPage())
            {
                Title = L.T("Assets"),
                Icon = "TabAssetsSelected.png"
            };

        private Page MorePage =>
            new ExtendedNavigationPage(new MorePage())
            {
                Title = L.T("More"),
                Icon = "TabBurgerSelected.png"
            };

        /// <summary>
        /// If currentModule is null, or the user has no tab for it, the first tab is selected.
        /// </summary>
        public ModulesTabbedPage(Module? currentModule = null)
        {
            BarBackgroundColor = Color.White;
            BarTextColor = Color.Gray;
            SelectedItemColor = CalbedexUtil.CalbedexGreenColor;
            DefaultTabIndex = 0;

            Init(currentModule);
        }

        public void Dispose()
        {
            DetachEventhandlers();
        }

        private void AttachEventhandlers()
        {
            // Sends use a throwaway object as sender and the subscription's sender type is object,
            // so messages from any caller reach this page.
            MessagingCenter.Subscribe(this, CHANGE_BADGE, new Action<object, Tuple<Module, int?>>((s, args) =>
            {
                SetBadge(args.Item1, args.Item2);
            }));
        }

        private void DetachEventhandlers()
        {
            // The type arguments match the Subscribe call. Otherwise this call would not remove
            // that subscription.
            MessagingCenter.Unsubscribe<Object, Tuple<Module, int?>>(this, CHANGE_BADGE);
        }

        public static void SetModuleBadge(Module module, int? badgeCount)
        {
            // Reaches every ModulesTabbedPage that is currently subscribed. A page without a tab
            // for the module ignores the message.
            MessagingCenter.Send(new object(), CHANGE_BADGE, new Tuple<Module, int?>(module, badgeCount));
        }

        private void Init(Module? currentModule)
        {
            // The tabs must exist before selecting or badging by index. Subscribing comes last, so
            // no message arrives before the tabs are built.
            SetModuleTabs();
            SetCurrentPage(currentModule);
            SetModuleTabBadges();
            AttachEventhandlers();
        }

        private void SetBadge(Module module, int? badgeCount)
        {
            int tabIndex;
            if (TryGetModuleTabIndex(module, out tabIndex))
            {
                // A null count is passed on as a null string.
                SetBadge(tabIndex, badgeCount?.ToString());
            }
        }

        private void SetCurrentPage(Module? module)
        {
            int tabIndex;
            if (!TryGetModuleTabIndex(module, out tabIndex))
                tabIndex = 0;

            SetCurrentPage(tabIndex);
        }

        private void SetModuleTabs()
        {
            Children.Clear();
            CurrentModules.Clear();

            // The order of these checks fixes the tab order. For example, with only drawing
            // access, CurrentModules is [Drawings, More], so Drawings is tab 0.
            if (UserCache.Instance.Settings.HasPreventiveMaintenanceAccess)
                CurrentModules.Add(Module.WorkOrders);
            if (UserCache.Instance.Settings.HasBuildingPartsAccess)
                CurrentModules.Add(Module.Assets);
            if (UserCache.Instance.Settings.HasDrawingAccess)
                CurrentModules.Add(Module.Drawings);

            CurrentModules.Add(Module.More);

            foreach (var module in CurrentModules)
            {
                var tabPage = GetModuleTab(module);
                if (tabPage != null)
                    Children.Add(tabPage);
            }
        }

        private Page GetModuleTab(Module module)
        {
            switch (module)
            {
                case Module.WorkOrders:
                    return PreventiveMaintenancePage;
                case Module.Drawings:
                    // The Drawings module is shown as the locations page.
                    return LocationsPage;
                case Module.Assets:
                    return AssetsPage;
                case Module.More:
                    return MorePage;
                default:
                    // Any value outside the four listed modules throws.
                    throw new ArgumentOutOfRangeException(nameof(module), module, null);
            }
        }

        private void SetModuleTabBadges()
        {
            // If the folder cache is null, the badge gets a null count. If the user has no
            // work-order tab, nothing happens.
            SetBadge(Module.WorkOrders, UserCache.Instance.WorkOrderFolderCache?.GetInboxCount());
        }

        private bool TryGetModuleTabIndex(Module? module, out int tabIndex)
        {
            // Checking Contains first means IndexOf never yields -1 on the success path.
            if (!module.HasValue || !CurrentModules.Contains(module.Value))
            {
                tabIndex = -1;
                return false;
            }

            tabIndex = CurrentModules.IndexOf(module.Value);
            return true;
        }
    }
}
