/*
 * Stores only a door index, which defaults to -1.
 */
using UnityEngine;

namespace LorlaRia
{
    public class SecretButton : MonoBehaviour
    {
        public int doorIndex = -1;
    }
}
