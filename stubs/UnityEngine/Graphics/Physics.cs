// Stand-in for Unity's colliders and collision records (there is no physics simulation, so no contacts occur).
namespace UnityEngine
{
    public class Collider : Component
    {
    }

    // A behaviour: it can be switched off (enabled).
    public class Collider2D : Behaviour
    {
    }

    public class BoxCollider2D : Collider2D
    {
    }

    public class Collision
    {
    }

    public class Collision2D
    {
    }
}
