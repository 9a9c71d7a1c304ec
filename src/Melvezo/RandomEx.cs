using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    public class RandomEx
    {
        /// <summary>
        /// 주어진 리스트에서 임의의 항목 하나를 반환합니다.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public static T Range<T>(List<T> list)
        {
            // The upper bound is exclusive, so any index from 0 to Count-1 can come up. An empty
            // list gives index 0, and indexing then throws.
            int randomIndex = Random.Range(0, list.Count);
            return list[randomIndex];
        }

        /// <summary>
        /// 주어진 리스트에서 임의의 항목 하나를 반환합니다.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <returns></returns>
        public static T Range<T>(T[] array)
        {
            int randonIndex = Random.Range(0, array.Length);
            return array[randonIndex];
        }

        /// <summary>
        /// 동전 던지기. 0 혹은 1을 반환합니다.
        /// </summary>
        /// <returns></returns>
        public static bool CoinToss()
        {
            // True when the draw is 1.
            return Random.Range(0, 2) > 0;
        }

        public static bool Probability(float p)
        {
            // Random.value lies in 0..1, so p of 0 or less never succeeds and p above 1 always
            // does.
            return Random.value < p;
        }
    }
}
