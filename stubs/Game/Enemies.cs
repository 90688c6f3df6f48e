// Stand-in for the game's enemies (EnemyAI and the kinds the plug-in's sound catalogue names): each
// with the clip and source fields the catalogue reads.
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
}

public class HoarderBugAI : EnemyAI { public AudioClip[] chitterSFX; public AudioClip[] angryScreechSFX; }

public class SandSpiderAI : EnemyAI { public AudioClip[] footstepSFX; public AudioSource footstepAudio; }

public class SpringManAI : EnemyAI { public AudioClip[] springNoises; }

public class NutcrackerEnemyAI : EnemyAI { public AudioClip[] torsoFinishTurningClips; public AudioSource torsoTurnAudio; }

public class ButlerEnemyAI : EnemyAI { public AudioClip[] footsteps; public AudioClip[] broomSweepSFX; }

public class CentipedeAI : EnemyAI { public AudioClip[] shriekClips; }

public class BlobAI : EnemyAI { public AudioClip jiggleSFX; }

public class ClaySurgeonAI : EnemyAI { public AudioClip snareDrum; public AudioClip snipScissors; public AudioSource musicAudio; }

public class CaveDwellerAI : EnemyAI { public AudioClip[] fakeCrySFX; public AudioClip growlSFX; }

public class MouthDogAI : EnemyAI { public AudioClip breathingSFX; }

public class BaboonBirdAI : EnemyAI { public AudioClip[] cawLaughSFX; public AudioClip[] cawScreamSFX; }

public class BushWolfEnemy : EnemyAI { public AudioClip[] callsFar; public AudioSource callFar; public AudioClip[] growlSFX; public AudioSource growlAudio; }

public class GiantKiwiAI : EnemyAI { public AudioClip squawkSFX; public AudioSource peckAudio; public AudioClip[] footstepSFX; public AudioClip[] screamSFX; }

public class PumaAI : EnemyAI
{
    public AudioClip[] pumaGrowlSFX;
    public AudioClip[] pumaFootstepSFX;
    public AudioSource footstepSource;
    public AudioClip attackScream;
    public AudioSource attackSFX;
}

public class CrawlerAI : EnemyAI { public AudioClip[] longRoarSFX; }

public class RedLocustBees : EnemyAI { public GrabbableObject hive; }
