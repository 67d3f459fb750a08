/*
 * When a collider on a car's rigidbody enters this trigger, passes the car and this index to
 * GameManager.I.OnCheckpoint, if both exist.
 */
using UnityEngine;

namespace HypercarX
{
    public class Checkpoint : MonoBehaviour
    {
        public int index;
        void OnTriggerEnter(Collider other)
        {
            var car = other.attachedRigidbody ? other.attachedRigidbody.GetComponent<CarController>() : null;
            if (car && GameManager.I) GameManager.I.OnCheckpoint(car, index);
        }
    }
}
