/*
 * Runs an in-game clock of 24 hours per day, advanced by real frame time and raising events when
 * day turns to night or back and when a new day starts. The loop begins in Start, awaits
 * Task.Yield between steps and ends when OnDestroy clears isRunning. While paused, the loop keeps
 * running but time does not advance.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

public class TimeManager : MonoBehaviour
{
    public static TimeManager instance { get; private set; }

    [Header("Zeitsteuerung")]
    public int currentDay = 0;
    public float timeOfDay = 6f;
    public float dayLengthInSeconds = 300f;
    public float timeScale = 1f;
    public bool isPaused = false;

    private bool isNight = false;
    private bool isRunning = false;

    public event Action OnNewDay;
    public event Action<bool> OnDayNightChange;

    private void Awake()
    {
        if (instance != null)
        {
            // A second TimeManager destroys its whole GameObject, and instance keeps the first.
            Destroy(gameObject);
            return;
        }
        instance = this;
    }

    async void Start()
    {
        isRunning = true;
        await RunDayCycleAsync();
    }

    /// <summary>
    /// Ends the day cycle loop with the object, so no time passes and no events fire after it.
    /// </summary>
    private void OnDestroy()
    {
        isRunning = false;
    }

    public async Task RunDayCycleAsync()
    {
        while (isRunning)
        {
            if (!isPaused)
            {
                // Converts real seconds to in-game hours: with dayLengthInSeconds 300 and
                // timeScale 1, each real second adds 24 / 300 = 0.08 hours, so a full day takes
                // 300 seconds.
                float delta = Time.deltaTime * (24f / dayLengthInSeconds) * timeScale;
                timeOfDay += delta;

                bool nightNow = IsNight(timeOfDay);
                if (nightNow != isNight)
                {
                    isNight = nightNow;
                    OnDayNightChange?.Invoke(isNight);
                }

                if (timeOfDay >= 24f)
                {
                    // Any overshoot past 24 is dropped rather than carried into the new day.
                    timeOfDay = 0f;
                    currentDay++;
                    OnNewDay?.Invoke();
                }
            }

            await Task.Yield();
        }
    }

    public void SkipToNextDay()
    {
        // No OnDayNightChange is raised here; the loop detects the change on its next step, since
        // 0 counts as night.
        timeOfDay = 0f;
        currentDay++;
        OnNewDay?.Invoke();
    }

    /// <summary>
    /// Passes one day (SkipToNextDay) every 50 ms until the target day; while paused it waits.
    /// </summary>
    public async Task WaitDays(int days)
    {
        // For example, from day 5 with days 3 the target is 8, reached after three skips about 50
        // ms apart.
        int targetDay = currentDay + days;
        while (currentDay < targetDay)
        {
            if (isPaused)
            {
                await Task.Yield();
                continue;
            }

            SkipToNextDay();
            await Task.Delay(50);
        }
    }

    public static bool IsNight(float time)
    {
        return time < 6f || time >= 20f;
    }

    public bool IsNightNow()
    {
        return IsNight(timeOfDay);
    }

    public bool IsDayNow()
    {
        return !IsNight(timeOfDay);
    }

    public void PauseTime(bool pause)
    {
        isPaused = pause;
    }

    public string GetDigitalClockTime()
    {
        int hour = Mathf.FloorToInt(timeOfDay);
        // For example, 13.75 gives hour 13 and minute 45, shown as "13:45".
        int minute = Mathf.FloorToInt((timeOfDay - hour) * 60);
        return $"{hour:00}:{minute:00}";
    }

    public void Reset()
    {
        timeOfDay = 6f;
        currentDay = 0;
    }
}
