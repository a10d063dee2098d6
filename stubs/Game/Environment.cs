// Stand-in for the game's weather and daylight: a list of environments, a day fraction that
// advances with time, and SetEnv applying the fog and turning the sun each frame; plus the mist
// emitters of the misty lands.
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensityDay, m_fogDensityNight, m_fogDensityMorning, m_fogDensityEvening;
    public GameObject[] m_psystems;
    public GameObject m_envObject;
    public float m_rainCloudAlpha;

    public EnvSetup Clone() { return (EnvSetup)MemberwiseClone(); }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_currentEnvironment = "";
    public float m_dayLength = 1200f;
    private float m_smoothDayFraction = .3f;

    // What SetEnv applied last, for the host's screen.
    public string m_appliedEnvironment = "";
    public float m_appliedFog;
    public float m_sunAngle;

    private void Awake() { instance = this; }

    private void Update()
    {
        m_smoothDayFraction = Mathf.Repeat(m_smoothDayFraction + Time.deltaTime / m_dayLength, 1f);
        EnvSetup env = m_environments.Find(e => e.m_name == m_currentEnvironment) ?? m_environments[0];
        // Daylight peaks at noon (0.5); mornings and evenings blend in around 0.25 and 0.75.
        float day = Mathf.Clamp01(1f - Mathf.Abs(m_smoothDayFraction - .5f) * 4f);
        float morning = Mathf.Clamp01(1f - Mathf.Abs(m_smoothDayFraction - .25f) * 8f);
        float evening = Mathf.Clamp01(1f - Mathf.Abs(m_smoothDayFraction - .75f) * 8f);
        float night = Mathf.Clamp01(1f - day - morning - evening);
        SetEnv(env, day, night, morning, evening, Time.deltaTime);
    }

    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        float total = Mathf.Max(.0001f, dayInt + nightInt + morningInt + eveningInt);
        m_appliedEnvironment = env.m_name;
        m_appliedFog = (env.m_fogDensityDay * dayInt + env.m_fogDensityNight * nightInt +
            env.m_fogDensityMorning * morningInt + env.m_fogDensityEvening * eveningInt) / total;
        m_sunAngle = m_smoothDayFraction * 360f - 90f;
    }
}

public class ParticleMist : MonoBehaviour
{
    public ParticleSystem m_ps;
    private void Update() { if (m_ps && Player.m_localPlayer) m_ps.transform.position = Player.m_localPlayer.transform.position; }
}

public class MistEmitter : MonoBehaviour
{
    public ParticleSystem m_psystem;
    private void Update() { if (m_psystem && !m_psystem.isPlaying) m_psystem.Play(); }
}

public class DistantFogEmitter : MonoBehaviour
{
    public ParticleSystem[] m_psystems;
    private void Update() { foreach (ParticleSystem system in m_psystems) if (system && !system.isPlaying) system.Play(); }
}
