/*
 * Spins its object about the world vertical at 20 degrees per second from a random yaw, so
 * neighbouring beams turn out of step.
 */
using UnityEngine;
namespace EquivalentExchange.Drops
{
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
_yaw = Mathf.Repeat(_yaw + DegreesPerSecond * Time.deltaTime, 360f);
_t.rotation = Quaternion.Euler(0f, _yaw, 0f);
}
}
}
