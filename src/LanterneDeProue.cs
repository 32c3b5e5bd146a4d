using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace DrakkarLantern
{
    // La lanterne accrochée à la proue. Elle reprend la tenue du bateau
    // (matériaux et paliers de détail) et se balance avec lui.
    public class LanterneDeProue : MonoBehaviour
    {
        /// <summary>
        /// Registry of live lanterns, used to rebuild them all after a settings change.
        /// </summary>
        static readonly List<LanterneDeProue> Toutes = new List<LanterneDeProue>();
        internal static bool SansAffichageAutorise = false;
        const float Amortissement = 0.45f;
        const float PasMax = 1f / 90f;                         // un pas simulé court protège des à-coups
        static readonly float TanArriere = Mathf.Tan(22f * Mathf.Deg2Rad);
        static readonly float TanAvant = Mathf.Tan(55f * Mathf.Deg2Rad);
        static readonly float TanCote = Mathf.Tan(50f * Mathf.Deg2Rad);
        static readonly Vector3 Pesanteur = new Vector3(0f, -9.81f, 0f);
        const float EffetVent = 0.6f;                          // fraction de la poussée du vent ressentie localement
        /// <summary>
        /// Looked up by name through reflection. It is null when the method is absent, and every
        /// use checks for that.
        /// </summary>
        static readonly MethodInfo EnregistrerRendus = AccessTools.Method(typeof(MaterialMan), "RegisterRenderers");

        Renderer[] rendus = System.Array.Empty<Renderer>();
        Transform racine;
        Transform pivot;
        Vector3 bob;
        Vector3 bobPrec;
        Vector3 pivotPrec;
        float longueur = 1f;
        bool lance;
        bool fantome;
        float pasPrec = PasMax;

        internal static void Equiper(Ship ship)
        {
            // Only one lantern per ship, so repeated calls are harmless.
            if (ship == null || ship.GetComponent<LanterneDeProue>() != null)
            {
                return;
            }
            // A null graphics device means there is no display. The lantern is skipped unless this
            // is explicitly allowed.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null && !SansAffichageAutorise)
            {
                return;
            }
            if (Utils.GetPrefabName(ship.gameObject) != Modeles.PrefabDrakkar)
            {
                return;
            }
            ZNetView netView = ship.GetComponent<ZNetView>();
            if (netView == null)
            {
                return;
            }
            // Sans données réseau, la lanterne n'est posée que si l'initialisation
            // réseau est désactivée : le bateau est alors un fantôme.
            bool fantome = netView.GetZDO() == null;
            if (fantome && !ZNetView.m_forceDisableInit)
            {
                return;
            }
            LanterneDeProue lanterne = ship.gameObject.AddComponent<LanterneDeProue>();
            lanterne.fantome = fantome;
        }

        // Reconstruit toutes les lanternes posées, par exemple après un
        // changement de réglages.
        internal static void ToutReconstruire()
        {
            // A snapshot is walked, so lanterns added or destroyed during the loop do not disturb
            // the enumeration.
            foreach (LanterneDeProue lanterne in Toutes.ToList())
            {
                if (lanterne != null)
                {
                    lanterne.Construire();
                }
            }
        }

        void Awake()
        {
            Toutes.Add(this);
        }

        void OnDestroy()
        {
            Toutes.Remove(this);
        }

        void Start()
        {
            Construire();
        }

        internal void Construire()
        {
            Demonter();
            if (!Plugin.Active.Value)
            {
                return;
            }
            Modeles modeles = Modeles.Obtenir();
            if (modeles == null)
            {
                return;
            }
            float echelle = Plugin.Taille.Value;
            racine = new GameObject("DrakkarLantern").transform;
            racine.SetParent(transform, false);
            racine.localPosition = Modeles.Fixation + new Vector3(0f, Plugin.DecalageHaut.Value, Plugin.DecalageAvant.Value);
            racine.localRotation = Quaternion.Euler(0f, 90f, 0f);

            Vector3 axe = new Vector3(Modeles.Enfoncement - modeles.BaseBras * echelle, -modeles.Pivot.y * echelle, 0f);
            Objet("Potence", modeles.Potence, modeles.Materiau, racine, axe, echelle);
            pivot = new GameObject("Pivot").transform;
            pivot.SetParent(racine, false);
            pivot.localPosition = axe + modeles.Pivot * echelle;
            // The swinging part is offset by minus the pivot, so it turns about the pivot point.
            Objet("Balancier", modeles.Balancier, modeles.Materiau, pivot, -modeles.Pivot * echelle, echelle);
            if (fantome)
            {
                // Bateau fantôme : la lanterne passe sur le calque "ghost",
                // sans ombre.
                int masque = LayerMask.NameToLayer("ghost");
                foreach (Transform t in racine.GetComponentsInChildren<Transform>(true))
                {
                    if (masque >= 0)
                    {
                        t.gameObject.layer = masque;
                    }
                }
                foreach (Renderer rendu in racine.GetComponentsInChildren<Renderer>(true))
                {
                    rendu.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
            else
            {
                GameObject lueur = Object.Instantiate(modeles.Lueur, pivot, false);
                lueur.name = "Lueur";
                lueur.transform.localPosition = (modeles.CentreLanterne - modeles.Pivot) * echelle;
                foreach (ParticleSystemForceField champ in lueur.GetComponentsInChildren<ParticleSystemForceField>(true))
                {
                    // The force field's end range follows the fog-radius setting.
                    champ.endRange = Plugin.RayonBrume.Value;
                }
                if (!Plugin.AntiBrume.Value)
                {
                    // Sans anti-brume, la lueur perd ses Demister.
                    foreach (Demister clarifieur in lueur.GetComponentsInChildren<Demister>(true))
                    {
                        // Deactivated first so the Demister stops acting this frame, before the
                        // deferred destroy.
                        clarifieur.gameObject.SetActive(false);
                        Object.Destroy(clarifieur.gameObject);
                    }
                }
            }

            // A floor of 0.2 keeps the divisions by longueur in Borner finite when the size
            // setting is tiny.
            longueur = Mathf.Max(0.2f, (modeles.CentreLanterne - modeles.Pivot).magnitude * echelle);
            rendus = racine.GetComponentsInChildren<Renderer>(true);
            Lod(true);
            // Les matériaux de la lanterne suivent la tenue du bateau.
            if (MaterialMan.instance != null && EnregistrerRendus != null)
            {
                // The ship's object is registered again so that the newly added renderers are
                // included.
                EnregistrerRendus.Invoke(MaterialMan.instance, new object[] { gameObject, true });
            }
            // Clearing lance makes the next LateUpdate restart the bob below the new pivot.
            lance = false;
        }

        void Demonter()
        {
            // This must run before rendus is cleared, because it removes the old renderers from
            // the ship's LODs.
            Lod(false);
            if (racine != null)
            {
                // Destroy takes effect at the end of the frame, so deactivating hides the old
                // lantern at once.
                racine.gameObject.SetActive(false);
                Object.Destroy(racine.gameObject);
            }
            racine = null;
            pivot = null;
            rendus = System.Array.Empty<Renderer>();
        }

        // Assemble un objet de la potence à partir d'un morceau embarqué.
        static void Objet(string nom, Mesh mesh, Material mat, Transform parent, Vector3 position, float echelle)
        {
            GameObject go = new GameObject(nom);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = Vector3.one * echelle;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer rendu = go.AddComponent<MeshRenderer>();
            rendu.sharedMaterial = mat;
            rendu.shadowCastingMode = ShadowCastingMode.On;
        }

        // Les renderers de la lanterne entrent dans les paliers du LODGroup du
        // navire pour reprendre sa tenue et ses apparitions.
        void Lod(bool ajouter)
        {
            LODGroup lodGroup = GetComponent<LODGroup>();
            if (lodGroup == null || rendus.Length == 0)
            {
                return;
            }
            LOD[] lods = lodGroup.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                // The lantern's own renderers are removed first, so rebuilding never lists them
                // twice. Entries for destroyed renderers are dropped.
                IEnumerable<Renderer> renduAutres = lods[i].renderers.Where(r => r != null && !rendus.Contains(r));
                if (ajouter)
                {
                    renduAutres = renduAutres.Concat(rendus);
                }
                lods[i].renderers = renduAutres.ToArray();
            }
            lodGroup.SetLODs(lods);
        }

        // Le balancement se calcule à chaque image : le bob pendulaire suit la
        // pesanteur et le vent, amorti par rapport au support, borné dans sa
        // zone, puis le pivot s'oriente vers lui.
        void LateUpdate()
        {
            if (pivot == null)
            {
                return;
            }
            if (!Plugin.Balance.Value)
            {
                // With swaying off, the lantern hangs in its rest pose, and the simulation
                // restarts when swaying is turned back on.
                pivot.localRotation = Quaternion.identity;
                lance = false;
                return;
            }
            float dt = Time.deltaTime;
            if (dt <= 0f)
            {
                return;
            }
            // Long frames such as hitches are cut to 0.1 s so a single frame cannot throw the bob.
            dt = Mathf.Min(dt, 0.1f);
            Vector3 haut = transform.up;
            Vector3 avant = transform.forward;
            Vector3 droite = transform.right;
            Vector3 pi = pivot.position;
            // A pivot jump of more than 5 units in one frame (25 squared) is treated as a
            // teleport: the bob is reset rather than swung across the gap.
            if (!lance || (pi - pivotPrec).sqrMagnitude > 25f)
            {
                // Première évaluation ou téléportation : le bob naît droit
                // sous le pivot.
                bobPrec = pi - haut * longueur;
                bob = pi - haut * longueur;
                pivotPrec = pi;
                pasPrec = PasMax;
                lance = true;
            }
            else
            {
                Vector3 poussee = Pesanteur + Vent();
                // Par morceaux : une longue image ne fait pas sauter le bob.
                int morceaux = Mathf.Clamp(Mathf.CeilToInt(dt / PasMax), 1, 10);
                float trancheT = dt / morceaux;
                // Damping factor per step. For a step of 1/90 s it is exp(-0.45/90), about 0.995,
                // so the swing dies out slowly.
                float fondu = Mathf.Exp(-Amortissement * trancheT);
                // Vitesse du support dans le repère du monde.
                Vector3 vitesseMonde = (pi - pivotPrec) / dt;
                for (int k = 1; k <= morceaux; k++)
                {
                    Vector3 supT = Vector3.Lerp(pivotPrec, pi, (float)k / morceaux);
                    // The velocity comes from the last two positions and the previous step length,
                    // so steps of different lengths still give a consistent speed.
                    Vector3 vitesse = (bob - bobPrec) / pasPrec;
                    // Seul le mouvement relatif au support est amorti.
                    vitesse = vitesseMonde + (vitesse - vitesseMonde) * fondu;
                    Vector3 pf = bob + vitesse * trancheT + poussee * (trancheT * trancheT);
                    // The bob is pulled back onto a sphere of radius longueur around the support,
                    // so the bar keeps its length.
                    pf = supT + (pf - supT).normalized * longueur;
                    Vector3 borne = Borner(supT, pf, haut, avant, droite);
                    vitesse = (borne - bob) / trancheT;
                    // Au contact de sa limite, la vitesse relative au support
                    // ne garde que 30 %.
                    // Any gap between the clamped and the free position means the limit was hit.
                    if ((borne - pf).sqrMagnitude > 1e-8f)
                    {
                        vitesse = vitesseMonde + (vitesse - vitesseMonde) * 0.3f;
                    }
                    bob = borne;
                    // bobPrec is rebuilt from the kept velocity, so the next step's difference
                    // quotient reproduces that velocity.
                    bobPrec = borne - vitesse * trancheT;
                    pasPrec = trancheT;
                }
                pivotPrec = pi;
            }
            Vector3 barre = bob - pi;
            if (barre.sqrMagnitude > 1e-6f)
            {
                // The rotation is applied on top of the root's rotation, so a bob hanging straight
                // down gives the rest pose.
                pivot.rotation = Quaternion.FromToRotation(-haut, barre) * racine.rotation;
            }
        }

        // La barre projetée sur le plan de la poupe ne penche pas plus loin
        // que 22 degrés derrière, 55 devant et 50 de côté. Hors de la zone,
        // le bob est ramené sur sa limite.
        Vector3 Borner(Vector3 pi, Vector3 x, Vector3 haut, Vector3 avant, Vector3 droite)
        {
            Vector3 u = (x - pi) / longueur;
            float bas = Vector3.Dot(u, -haut);
            // The divisor is floored at 0.05 so a bar near the horizontal never divides by almost
            // zero. These slopes are tangents: about 0.40 behind, 1.43 forward and 1.19 sideways.
            float pente = Vector3.Dot(u, avant) / Mathf.Max(bas, 0.05f);
            float travers = Vector3.Dot(u, droite) / Mathf.Max(bas, 0.05f);
            float pa = Mathf.Clamp(pente, -TanArriere, TanAvant);
            float pc = Mathf.Clamp(travers, -TanCote, TanCote);
            // A bar less than 0.05 below the pivot, whether level or pointing upward, is always
            // clamped, even if its slopes are in range.
            if (bas >= 0.05f && pa == pente && pc == travers)
            {
                return x;
            }
            // The limit point is rebuilt from the clamped slopes in the ship's frame, at exactly
            // longueur from the pivot.
            return pi + (-haut + avant * pa + droite * pc).normalized * longueur;
        }

        // Effet du vent sur la lanterne : une fraction de la force du vent
        // donnée par EnvMan.GetWindForce.
        static Vector3 Vent()
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return Vector3.zero;
            }
            return env.GetWindForce() * EffetVent;
        }
    }
}
