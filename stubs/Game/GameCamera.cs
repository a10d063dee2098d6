// Stand-in for the game's camera rig: the main camera follows the local player's eyes from
// behind, with shake from damage, and a sky camera that copies its field of view.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;
    public float m_distance = 4f;
    public bool m_freeFly;
    private float m_shakeIntensity;

    private void Awake() { instance = this; }
    public static bool InFreeFly() { return instance && instance.m_freeFly; }
    public void AddShake(float intensity) { m_shakeIntensity = Mathf.Max(m_shakeIntensity, intensity); }
    public float ShakeIntensity { get { return m_shakeIntensity; } }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Quaternion look = player.m_eye.rotation;
        Vector3 position = player.m_eye.position - look * Vector3.forward * m_distance + Vector3.up * .5f;
        // Shake is a small vertical offset that fades over about a second.
        position += Vector3.up * Mathf.Sin(Time.time * 40f) * m_shakeIntensity * .05f;
        m_shakeIntensity = Mathf.MoveTowards(m_shakeIntensity, 0f, dt);
        transform.SetPositionAndRotation(position, look);
        if (m_skyCamera) m_skyCamera.fieldOfView = GetComponent<Camera>().fieldOfView;
    }

    private void UpdateMouseCapture()
    {
        bool menu = Menu.IsVisible() || InventoryGui.IsVisible();
        ZCursor.LockState = menu ? CursorLockMode.None : CursorLockMode.Locked;
        if (menu) ZCursor.Show(); else ZCursor.Hide();
    }
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    private void Awake() { instance = this; }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    private void Awake() { instance = this; }
}
