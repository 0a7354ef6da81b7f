/*
 * Asset that only holds prefab references for catacomb pieces: floor and wall variants, single
 * structural parts, and prop lists.
 */
using UnityEngine;

namespace LorlaRia
{
    public class CatacombKit : ScriptableObject
    {
        public GameObject[] floors;
        public GameObject[] walls;
        public GameObject ceiling;
        public GameObject doorFrame;
        public GameObject stairs;
        public GameObject exitDoor;
        public GameObject torch;
        public GameObject entrance;

        public GameObject[] props;
        public GameObject[] wallProps;

    }
}
