/*
 * Counts a timer down each frame and, at zero, asks the ads singleton for a video, then restarts
 * the countdown. A negative controller aderTime removes this component, and a positive one
 * replaces the inspector interval.
 */
using UnityEngine;

public class Ader : MonoBehaviour
{
    private float timer;
    public float adTime = 30;
    public bool anotherMode;
    private int counter;

    // Use this for initialization
    void Start ()
    {
        if(AdsController.Instance().aderTime < 0)
        {
            Destroy(this);
            return;
        }
        if (AdsController.Instance().aderTime > 0)adTime = AdsController.Instance().aderTime;
        timer = adTime;
    }
	
	// Update is called once per frame
	void Update ()
    {
        if (timer <= 0)
        {
            if(AdsController.Instance().aderTime < 0)
            {
                Destroy(this);
                return;
            }
            if (AdsController.Instance().aderTime > 0)adTime = AdsController.Instance().aderTime;
	        if (anotherMode)
	        {
	            // With anotherMode on, counter values 0, 4, 8… request a non-skippable video, and
	            // the three values between them request skippable ones.
	            if (counter % 4 == 0)
	            {
	                AdsController.Instance().TryToShowVideoBanner();
	            }
	            else
	            {
	                AdsController.Instance().TryToShowVideoBannerSkippable();
	            }
	            counter++;
	        }
	        else
	        {
	            AdsController.Instance().TryToShowVideoBannerSkippable();
	        }
	        timer = adTime;
        }
        else
        {
            timer -= Time.deltaTime;
        }
	}
}
