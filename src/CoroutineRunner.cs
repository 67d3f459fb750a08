/*
 * Declares an empty MonoBehaviour with no members of its own.
 */
using UnityEngine;

namespace HypercarX
{
    public class CoroutineRunner : MonoBehaviour { }
}
