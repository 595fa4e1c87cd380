// Stand-in of the Appodeal ad SDK: only what AdsController calls. It shows no real ads: a load
// succeeds when the app key is not empty, and a full-screen ad stays on AdScreen until the player
// ends it.
using System;
using System.Linq;
using AppodealAds.Unity.Common;
using UnityEngine;

namespace AppodealAds.Unity.Common
{
    public interface IBannerAdListener
    {
        void onBannerLoaded();
        void onBannerFailedToLoad();
        void onBannerShown();
    }

    public interface IInterstitialAdListener
    {
        void onInterstitialLoaded();
        void onInterstitialFailedToLoad();
        void onInterstitialShown();
        void onInterstitialClosed();
    }

    public interface ISkippableVideoAdListener
    {
        void onSkippableVideoLoaded();
        void onSkippableVideoFailedToLoad();
        void onSkippableVideoShown();
        void onSkippableVideoClosed();
        void onSkippableVideoFinished();
    }

    public interface INonSkippableVideoAdListener
    {
        void onNonSkippableVideoLoaded();
        void onNonSkippableVideoFailedToLoad();
        void onNonSkippableVideoShown();
        void onNonSkippableVideoClosed();
        void onNonSkippableVideoFinished();
    }

    public interface IRewardedVideoAdListener
    {
    }

    public interface IPermissionGrantedListener
    {
        void writeExternalStorageResponse(int result);
        void accessCoarseLocationResponse(int result);
    }
}

namespace AppodealAds.Unity.Api
{
    public static class Appodeal
    {
        public const int INTERSTITIAL = 1;
        public const int SKIPPABLE_VIDEO = 2;
        public const int NON_SKIPPABLE_VIDEO = 4;
        public const int BANNER = 8;
        public const int BANNER_TOP = 16;
        public const int BANNER_BOTTOM = 32;

        private static IBannerAdListener bannerListener;
        private static IInterstitialAdListener interstitialListener;
        private static ISkippableVideoAdListener skippableListener;
        private static INonSkippableVideoAdListener nonSkippableListener;
        private static string appKey;
        private static int loaded;
        // BANNER_TOP or BANNER_BOTTOM while the game wants the banner on screen, else 0.
        private static int banner;

        public static void setBannerCallbacks(IBannerAdListener listener)
        {
            bannerListener = listener;
        }

        public static void setInterstitialCallbacks(IInterstitialAdListener listener)
        {
            interstitialListener = listener;
        }

        public static void setSkippableVideoCallbacks(ISkippableVideoAdListener listener)
        {
            skippableListener = listener;
        }

        public static void setNonSkippableVideoCallbacks(INonSkippableVideoAdListener listener)
        {
            nonSkippableListener = listener;
        }

        public static void disableWriteExternalStoragePermissionCheck()
        {
        }

        public static void confirm(int type)
        {
        }

        /// <summary>
        /// The device grants both permissions.
        /// </summary>
        public static void requestAndroidMPermissions(IPermissionGrantedListener listener)
        {
            listener.writeExternalStorageResponse(0);
            listener.accessCoarseLocationResponse(0);
        }

        /// <summary>
        /// The SDK starts on the next frame, and each type given loads on the frame after.
        /// </summary>
        public static void initialize(string appKey, int types)
        {
            Appodeal.appKey = appKey;
            Debug.Log("Appodeal: initializing with key " + appKey);
            Player.Later(() => Player.Later(() =>
            {
                foreach (int type in new[] { INTERSTITIAL, SKIPPABLE_VIDEO, NON_SKIPPABLE_VIDEO, BANNER }.Where(t => (types & t) != 0))
                {
                    Load(type);
                }
            }));
        }

        public static bool isLoaded(int type)
        {
            return (loaded & type) != 0;
        }

        /// <summary>
        /// Both overloads return nothing in this stub, where the real Appodeal.show returns whether
        /// an ad was shown.
        /// </summary>
        public static void show(int types)
        {
            show(types, "default");
        }

        /// <summary>
        /// Shows the banner at top or bottom once it is loaded, or the first loaded full-screen type
        /// of those given, which loads again on the next frame.
        /// </summary>
        public static void show(int types, string placement)
        {
            if ((types & (BANNER_TOP | BANNER_BOTTOM)) != 0)
            {
                banner = types & (BANNER_TOP | BANNER_BOTTOM);
                if (isLoaded(BANNER))
                {
                    ShowBanner();
                }
                else
                {
                    Debug.Log("Appodeal: banner waits for its load (" + placement + ")");
                }
                return;
            }
            int type = new[] { INTERSTITIAL, SKIPPABLE_VIDEO, NON_SKIPPABLE_VIDEO }.FirstOrDefault(t => (types & t) != 0 && isLoaded(t));
            if (type == 0)
            {
                Debug.Log("Appodeal: nothing loaded to show (" + placement + ")");
                return;
            }
            var calls = Callbacks(type);
            if (AdScreen.Show("Appodeal " + Name(type) + " (" + placement + ")", calls.watched, calls.closed))
            {
                loaded &= ~type;
                calls.shown();
                Player.Later(() => Load(type));
            }
        }

        public static void hide(int type)
        {
            if (banner != 0 && (type & (BANNER | banner)) != 0)
            {
                Debug.Log("Appodeal: banner hidden");
                banner = 0;
            }
        }

        private static void ShowBanner()
        {
            Debug.Log("Appodeal: banner shown at " + (banner == BANNER_TOP ? "top" : "bottom"));
            bannerListener.onBannerShown();
        }

        private static void Load(int type)
        {
            var calls = Callbacks(type);
            if (string.IsNullOrEmpty(appKey))
            {
                Debug.Log("Appodeal: " + Name(type) + " failed to load: no app key");
                calls.failed();
                return;
            }
            Debug.Log("Appodeal: " + Name(type) + " loaded");
            loaded |= type;
            if (type == BANNER && banner != 0)
            {
                ShowBanner();
            }
            calls.loaded();
        }

        private static string Name(int type)
        {
            return type == INTERSTITIAL ? "interstitial" : type == SKIPPABLE_VIDEO ? "skippable video" : type == NON_SKIPPABLE_VIDEO ? "non-skippable video" : "banner";
        }

        /// <summary>
        /// The listener's calls for a type: watching a video to its end finishes it, watching an
        /// interstitial closes it.
        /// </summary>
        private static (Action loaded, Action failed, Action shown, Action watched, Action closed) Callbacks(int type)
        {
            switch (type)
            {
                case INTERSTITIAL:
                    var i = interstitialListener;
                    return (i.onInterstitialLoaded, i.onInterstitialFailedToLoad, i.onInterstitialShown, i.onInterstitialClosed, i.onInterstitialClosed);
                case SKIPPABLE_VIDEO:
                    var s = skippableListener;
                    return (s.onSkippableVideoLoaded, s.onSkippableVideoFailedToLoad, s.onSkippableVideoShown, s.onSkippableVideoFinished, s.onSkippableVideoClosed);
                case NON_SKIPPABLE_VIDEO:
                    var n = nonSkippableListener;
                    return (n.onNonSkippableVideoLoaded, n.onNonSkippableVideoFailedToLoad, n.onNonSkippableVideoShown, n.onNonSkippableVideoFinished, n.onNonSkippableVideoClosed);
                default:
                    var b = bannerListener;
                    return (b.onBannerLoaded, b.onBannerFailedToLoad, b.onBannerShown, null, null);
            }
        }

        internal static void Reset()
        {
            appKey = null;
            loaded = 0;
            banner = 0;
        }
    }
}
