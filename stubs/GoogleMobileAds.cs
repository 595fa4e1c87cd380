// Stand-in of the Google Mobile Ads (AdMob) SDK: only what AdsController calls. It shows no real
// ads: a load succeeds when the ad unit id is not empty, and an interstitial stays on AdScreen
// until the player ends it.
using System;
using UnityEngine;

namespace GoogleMobileAds.Api
{
    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build()
            {
                return new AdRequest();
            }
        }
    }

    public class AdSize
    {
        public static readonly AdSize Banner = new AdSize("Banner");
        public static readonly AdSize SmartBanner = new AdSize("SmartBanner");
        private readonly string name;

        private AdSize(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public enum AdPosition
    {
        Top,
        Bottom
    }

    public class AdFailedToLoadEventArgs : EventArgs
    {
        public string Message;
    }

    /// <summary>
    /// Stand-in only: what BannerView and InterstitialAd share.
    /// </summary>
    public abstract class Ad
    {
        public event EventHandler<EventArgs> AdLoaded;
        public event EventHandler<EventArgs> AdOpened;
        public event EventHandler<AdFailedToLoadEventArgs> AdFailedToLoad;
        public event EventHandler<EventArgs> AdClosed;
        protected readonly string unitId;
        protected bool loaded;
        private bool destroyed;

        protected Ad(string unitId)
        {
            this.unitId = unitId;
        }

        protected abstract string Name { get; }

        /// <summary>
        /// Answers on the next frame, unless the ad is destroyed by then.
        /// </summary>
        public void LoadAd(AdRequest request)
        {
            Debug.Log(Name + " loading");
            Player.Later(() =>
            {
                if (destroyed)
                {
                    return;
                }
                loaded = !string.IsNullOrEmpty(unitId);
                Debug.Log(Name + (loaded ? " loaded" : " failed to load: no ad unit id"));
                if (loaded)
                {
                    AdLoaded?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    AdFailedToLoad?.Invoke(this, new AdFailedToLoadEventArgs { Message = "No ad unit id" });
                }
            });
        }

        public void Destroy()
        {
            destroyed = true;
            Debug.Log(Name + " destroyed");
        }

        protected void Opened()
        {
            AdOpened?.Invoke(this, EventArgs.Empty);
        }

        protected void Closed()
        {
            AdClosed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class BannerView : Ad
    {
        private readonly AdSize size;
        private readonly AdPosition position;

        public BannerView(string unitId, AdSize size, AdPosition position) : base(unitId)
        {
            this.size = size;
            this.position = position;
        }

        protected override string Name
        {
            get { return "AdMob " + size + " " + unitId + " at " + position; }
        }

        public void Show()
        {
            Debug.Log(Name + " shown");
        }

        public void Hide()
        {
            Debug.Log(Name + " hidden");
        }
    }

    public class InterstitialAd : Ad
    {
        public InterstitialAd(string unitId) : base(unitId)
        {
        }

        protected override string Name
        {
            get { return "AdMob interstitial " + unitId; }
        }

        public bool IsLoaded()
        {
            return loaded;
        }

        /// <summary>
        /// Watching it to the end or closing it both close it; once shown it is no longer loaded.
        /// </summary>
        public void Show()
        {
            if (loaded && AdScreen.Show(Name, Closed, Closed))
            {
                loaded = false;
                Opened();
            }
        }
    }
}
