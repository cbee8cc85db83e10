using UnityEngine;

namespace EquivalentExchange.Drops
{
    // Медленное вращение столба вокруг вертикали; начальный угол случайный.
    public sealed class LootBeamSpin : MonoBehaviour
    {
        private const float DegreesPerSecond = 20f;
        private Transform _t;
        private float _yaw;

        private void Awake()
        {
            _t = transform;
            _yaw = Random.Range(0f, 360f);
        }

        private void LateUpdate()
        {
            // At 20 degrees per second the beam makes one turn every 18 s; Repeat keeps the angle
            // within [0, 360).
            _yaw = Mathf.Repeat(_yaw + DegreesPerSecond * Time.deltaTime, 360f);
            _t.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }
    }
}
