// Stand-in for the Unity engine's physics: bodies that fall and move, and one flat floor.
using System.Linq;

namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) => this.name = name;
    }

    public class Collider : Component
    {
        public PhysicsMaterial material { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    if (t.GetComponent<Rigidbody>() is { } body)
                    {
                        return body;
                    }
                }
                return null;
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public float height { get; set; }
        public Vector3 center { get; set; }
    }

    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange,
    }

    public class Rigidbody : Component
    {
        internal float mass = 1;
        internal bool onFloor;

        public Vector3 linearVelocity { get; set; }
        public Vector3 position { get; set; }
        public bool isKinematic { get; set; }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            linearVelocity += mode switch
            {
                ForceMode.Force => force * Time.deltaTime / mass,
                ForceMode.Acceleration => force * Time.deltaTime,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
        }

        public void PublishTransform() => transform.position = position;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        private ContactPoint contact;

        internal Collision(Collider floor, Vector3 impulse, Vector3 point)
        {
            collider = floor;
            this.impulse = impulse;
            contact = new ContactPoint { point = point, normal = Vector3.up };
        }

        public Collider collider { get; }
        public Vector3 impulse { get; }
        public int contactCount => 1;

        /// <summary>
        /// The index is ignored and the floor contact is returned, whereas Unity returns the
        /// contact at that index.
        /// </summary>
        public ContactPoint GetContact(int index) => contact;
    }

    internal static class Physics
    {
        private static readonly Vector3 Gravity = new Vector3(0, -9.81f, 0);

        /// <summary>
        /// A collider without a Rigidbody is a flat floor at its height; a body that reaches it stops
        /// falling and its object is told of the touch.
        /// </summary>
        internal static void Step()
        {
            // Only the first collider without a Rigidbody counts, as an endless plane at its
            // transform's height; Unity collides with every collider's actual shape.
            var floor = Engine.Active<Collider>().FirstOrDefault(c => c.attachedRigidbody == null);
            foreach (var body in Engine.Active<Rigidbody>())
            {
                if (body.isKinematic)
                {
                    // A kinematic body follows its transform and doesn't move by itself.
                    body.position = body.transform.position;
                    continue;
                }
                body.linearVelocity += Gravity * Time.deltaTime;
                body.position += body.linearVelocity * Time.deltaTime;
                if (floor != null && body.position.y <= floor.transform.position.y)
                {
                    var velocity = body.linearVelocity;
                    var impulse = new Vector3(0, -velocity.y * body.mass, 0);
                    velocity.y = 0;
                    body.linearVelocity = velocity;
                    var position = body.position;
                    position.y = floor.transform.position.y;
                    body.position = position;
                    body.gameObject.SendMessage(body.onFloor ? "OnCollisionStay" : "OnCollisionEnter", new Collision(floor, impulse, position));
                    body.onFloor = true;
                }
                else if (body.onFloor)
                {
                    body.onFloor = false;
                    // Unity would send OnCollisionExit on leaving a solid collider; this stub
                    // sends OnTriggerExit with the floor.
                    body.gameObject.SendMessage("OnTriggerExit", floor);
                }
                body.PublishTransform();
            }
        }
    }
}
