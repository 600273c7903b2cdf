#!/usr/bin/env python3
"""Substitut local du service des notes du téléphone pour Mes Missions (bibliothèque standard seule).

Serveur HTTP sur 127.0.0.1, état gardé en mémoire, avec les routes qu'appelle ClientNotesMobiles
(jeton du poste en « Authorization: Bearer », sauf à l'inscription) :
  POST   /postes              {"nom"}          -> {"jeton"}
  GET    /poste                                -> {"nom", "appareil"?, "a_relever", "code"?, "code_expire_le"?}
  POST   /poste/code          {"nom"}          -> {"code", "expire_le", "valable_minutes"}
  PUT    /poste/missions      {"missions": [{"id", "libelle"}]}  (remplace la liste)
  GET    /poste/notes                          -> {"notes": [...], "suite"}  (lots de --lot notes)
  POST   /poste/notes/accuse  {"ids": [...]}   (les notes accusées quittent la file)
  DELETE /poste/appareil                       -> {"revoque"}
Jeton inconnu : 401 ; autre erreur : {"erreur": "..."}.
Route propre au substitut, qui joue le téléphone :
  POST   /telephone/notes     {"code", "texte", "type"?, "mission_id"?, "nom"?}
         Le code de liaison affiché par le poste lie le téléphone (nom, par défaut « Téléphone ») au
         poste, puis la note rejoint sa file ; le libellé de la mission vient des missions envoyées.
Lancement : python3 stubs/notes.py [--port 8766] [--lot 2]
Réglage du programme : adresse du service http://127.0.0.1:8766 (Outils › Lier le téléphone).
Exemple : curl -X POST http://127.0.0.1:8766/telephone/notes -d '{"code":"123456","texte":"Appeler Paul"}'
"""
import argparse
import json
import secrets
import threading
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VALIDITE_CODE = 10  # minutes
verrou = threading.Lock()
postes = {}  # jeton -> poste
compteur = [0]
LOT = [2]


def maintenant():
    return datetime.now(timezone.utc)


def iso(date):
    return date.isoformat(timespec="seconds")


class Service(BaseHTTPRequestHandler):
    def repondre(self, statut, corps):
        donnees = json.dumps(corps, ensure_ascii=False).encode("utf-8")
        self.send_response(statut)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(donnees)))
        self.end_headers()
        self.wfile.write(donnees)

    def corps(self):
        longueur = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(longueur) or b"{}")
        except ValueError:
            return {}

    def poste(self):
        entete = self.headers.get("Authorization", "")
        jeton = entete[7:] if entete.startswith("Bearer ") else ""
        poste = postes.get(jeton)
        if poste is None:
            self.repondre(401, {"erreur": "Jeton de poste inconnu."})
        return poste

    def traiter(self, methode):
        chemin = self.path.split("?")[0].rstrip("/")
        corps = self.corps() if methode in ("POST", "PUT") else {}
        with verrou:
            if (methode, chemin) == ("POST", "/postes"):
                jeton = secrets.token_hex(16)
                postes[jeton] = {"nom": corps.get("nom", ""), "code": None, "expire": None, "code_lie": None,
                                 "appareil": None, "missions": {}, "notes": []}
                return self.repondre(200, {"jeton": jeton})
            if (methode, chemin) == ("POST", "/telephone/notes"):
                return self.note_du_telephone(corps)
            if not chemin.startswith("/poste/") and chemin != "/poste":
                return self.repondre(404, {"erreur": f"Route inconnue : {methode} {chemin}"})
            poste = self.poste()
            if poste is None:
                return
            if (methode, chemin) == ("GET", "/poste"):
                reponse = {"nom": poste["nom"], "a_relever": len(poste["notes"])}
                if poste["appareil"]:
                    reponse["appareil"] = poste["appareil"]
                if poste["code"] and poste["expire"] > maintenant():
                    reponse["code"] = poste["code"]
                    reponse["code_expire_le"] = iso(poste["expire"])
                return self.repondre(200, reponse)
            if (methode, chemin) == ("POST", "/poste/code"):
                poste["nom"] = corps.get("nom", poste["nom"])
                poste["code"] = f"{secrets.randbelow(1000000):06d}"
                poste["expire"] = maintenant() + timedelta(minutes=VALIDITE_CODE)
                return self.repondre(200, {"code": poste["code"], "expire_le": iso(poste["expire"]),
                                           "valable_minutes": VALIDITE_CODE})
            if (methode, chemin) == ("PUT", "/poste/missions"):
                poste["missions"] = {m.get("id"): m.get("libelle", "") for m in corps.get("missions", [])}
                return self.repondre(200, {"missions": len(poste["missions"])})
            if (methode, chemin) == ("GET", "/poste/notes"):
                lot = poste["notes"][:LOT[0]]
                return self.repondre(200, {"notes": lot, "suite": len(poste["notes"]) > len(lot)})
            if (methode, chemin) == ("POST", "/poste/notes/accuse"):
                ids = set(corps.get("ids", []))
                avant = len(poste["notes"])
                poste["notes"] = [n for n in poste["notes"] if n["id"] not in ids]
                return self.repondre(200, {"accusees": avant - len(poste["notes"])})
            if (methode, chemin) == ("DELETE", "/poste/appareil"):
                revoque = poste["appareil"] is not None
                poste["appareil"] = None
                poste["code_lie"] = None
                return self.repondre(200, {"revoque": revoque})
            return self.repondre(404, {"erreur": f"Route inconnue : {methode} {chemin}"})

    def note_du_telephone(self, corps):
        code = str(corps.get("code", ""))
        poste = next((p for p in postes.values()
                      if code and (p["code_lie"] == code
                                   or (p["code"] == code and p["expire"] > maintenant()))), None)
        if poste is None:
            return self.repondre(403, {"erreur": "Code de liaison inconnu ou expiré."})
        if poste["code_lie"] != code:
            poste["code_lie"], poste["code"] = code, None
            poste["appareil"] = {"nom": corps.get("nom", "Téléphone"), "lie_le": iso(maintenant()), "vu_le": ""}
        poste["appareil"]["vu_le"] = iso(maintenant())
        compteur[0] += 1
        mission = int(corps.get("mission_id", 0) or 0)
        note = {"id": f"note-{compteur[0]}", "texte": corps.get("texte", ""), "type": corps.get("type", ""),
                "mission_id": mission, "mission_libelle": poste["missions"].get(mission, ""),
                "saisie_le": iso(maintenant())}
        poste["notes"].append(note)
        return self.repondre(200, {"id": note["id"], "a_relever": len(poste["notes"])})

    def do_GET(self):
        self.traiter("GET")

    def do_POST(self):
        self.traiter("POST")

    def do_PUT(self):
        self.traiter("PUT")

    def do_DELETE(self):
        self.traiter("DELETE")

    def log_message(self, format, *args):
        print("notes :", format % args, flush=True)


if __name__ == "__main__":
    parseur = argparse.ArgumentParser(description="Substitut local du service des notes du téléphone")
    parseur.add_argument("--port", type=int, default=8766)
    parseur.add_argument("--lot", type=int, default=2, help="notes par réponse de GET /poste/notes")
    arguments = parseur.parse_args()
    LOT[0] = arguments.lot
    print(f"Substitut des notes sur http://127.0.0.1:{arguments.port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", arguments.port), Service).serve_forever()
