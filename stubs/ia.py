#!/usr/bin/env python3
"""Substitut local d'un fournisseur d'IA pour Mes Missions (bibliothèque standard seule).

Serveur HTTP sur 127.0.0.1 qui parle trois protocoles, et calcule chaque réponse à partir de la
requête reçue (aucune réponse figée) :
  * Google   POST .../models/<modèle>:generateContent   (en-tête x-goog-api-key)
  * OpenAI   POST .../chat/completions                   (Authorization: Bearer), appels d'outils compris
  * Anthropic POST .../messages                          (x-api-key)
Règles de réponse :
  * sans clé d'API : 401 avec {"error": {"message": ...}} ;
  * un prompt d'extraction de mission (« Relève dans ce texte les informations suivantes : ... ») :
    un bloc ```json``` avec chaque rubrique trouvée dans le texte sous la forme « Rubrique : valeur » ;
  * OpenAI avec outils : si la question nomme un outil proposé (son nom, ou les mots de sa
    description), la réponse demande cet outil, arguments tirés de la question (« pID=3 », ou le
    premier nombre) ; après le résultat de l'outil, la réponse le rapporte ;
  * sinon : « [modèle] Vous avez demandé : <question> ».
Lancement : python3 stubs/ia.py [--port 8765]
Réglages du programme (Paramétrage › Assistant IA) : fournisseur PERSO (ou OPENAI), protocole OPENAI,
adresse http://127.0.0.1:8765/v1/chat/completions ; ou protocole GOOGLE et adresse
http://127.0.0.1:8765/v1beta/models/{modele}:generateContent ; un modèle et une clé quelconques.
"""
import argparse
import json
import re
import unicodedata
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def sans_accents(texte):
    return "".join(c for c in unicodedata.normalize("NFD", texte) if unicodedata.category(c) != "Mn").lower()


def mots(texte):
    return {m[:4] for m in re.findall(r"[a-z0-9]+", sans_accents(texte)) if len(m) >= 4}


def extraction(prompt):
    """Le bloc JSON d'une extraction de mission, ou None si le prompt n'en est pas une."""
    entete = re.search(r"informations suivantes : (.*?)\.\s*\n", prompt)
    texte = re.search(r'"""\n(.*)\n"""', prompt, re.S)
    if not entete or not texte:
        return None
    lignes = texte.group(1).splitlines()
    valeurs = {}
    for rubrique in [r.strip() for r in entete.group(1).split(",") if r.strip()]:
        valeurs[rubrique] = ""
        for ligne in lignes:
            cle, sep, valeur = ligne.partition(":")
            if sep and sans_accents(cle.strip()) == sans_accents(rubrique):
                valeurs[rubrique] = valeur.strip()
                break
    trouvees = sum(1 for v in valeurs.values() if v)
    return ("```json\n" + json.dumps(valeurs, ensure_ascii=False, indent=2) + "\n```\n"
            + f"{trouvees} rubriques trouvées sur {len(valeurs)}, dans un texte de {len(lignes)} lignes.")


def reponse_texte(modele, prompt):
    return extraction(prompt) or f"[{modele}] Vous avez demandé : {prompt}"


def outil_nomme(question, outils):
    """L'outil que la question nomme : son nom exact, sinon le plus de mots communs (au moins deux)."""
    q = sans_accents(question)
    for outil in outils:
        if sans_accents(outil["function"]["name"]) in q:
            return outil
    mots_question = mots(question)
    meilleur, score = None, 1
    for outil in outils:
        f = outil["function"]
        commun = len(mots_question & mots(f["name"].replace("_", " ") + " " + f.get("description", "")))
        if commun > score:
            meilleur, score = outil, commun
    return meilleur


def arguments(question, outil):
    proprietes = list(outil["function"].get("parameters", {}).get("properties", {}))
    args = {}
    for nom in proprietes:
        m = re.search(re.escape(nom) + r"\s*[=:]\s*(\S+)", question)
        if m:
            args[nom] = m.group(1)
    if len(proprietes) == 1 and not args:
        m = re.search(r"\d+", question)
        args[proprietes[0]] = m.group(0) if m else ""
    return args


def texte_openai(contenu):
    if isinstance(contenu, list):
        return "".join(p.get("text", "") for p in contenu if isinstance(p, dict))
    return contenu or ""


class Fournisseur(BaseHTTPRequestHandler):
    def repondre(self, statut, corps):
        donnees = json.dumps(corps, ensure_ascii=False).encode("utf-8")
        self.send_response(statut)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(donnees)))
        self.end_headers()
        self.wfile.write(donnees)

    def do_POST(self):
        longueur = int(self.headers.get("Content-Length") or 0)
        try:
            requete = json.loads(self.rfile.read(longueur) or b"{}")
        except ValueError:
            return self.repondre(400, {"error": {"message": "Corps JSON illisible."}})
        chemin = self.path.split("?")[0]
        if chemin.endswith(":generateContent"):
            return self.google(chemin, requete)
        if chemin.endswith("/chat/completions"):
            return self.openai(requete)
        if chemin.endswith("/messages"):
            return self.anthropic(requete)
        self.repondre(404, {"error": {"message": f"Route inconnue : {chemin}"}})

    def refuser_sans_cle(self, cle):
        if cle.strip():
            return False
        self.repondre(401, {"error": {"message": "Clé d'API absente."}})
        return True

    def google(self, chemin, requete):
        if self.refuser_sans_cle(self.headers.get("x-goog-api-key", "")):
            return
        modele = chemin.rsplit("/", 1)[-1].split(":")[0]
        parties = (requete.get("contents") or [{}])[-1].get("parts", [])
        prompt = "".join(p.get("text", "") for p in parties)
        self.repondre(200, {"candidates": [{"content": {"role": "model",
                                                        "parts": [{"text": reponse_texte(modele, prompt)}]}}]})

    def openai(self, requete):
        if self.refuser_sans_cle(self.headers.get("Authorization", "").replace("Bearer", "", 1)):
            return
        modele = requete.get("model", "")
        messages = requete.get("messages", [])
        dernier = messages[-1] if messages else {"role": "user", "content": ""}
        if dernier.get("role") == "tool":
            appel = next((a for m in reversed(messages) for a in (m.get("tool_calls") or [])
                          if a.get("id") == dernier.get("tool_call_id")), {})
            nom = appel.get("function", {}).get("name", "?")
            message = {"role": "assistant", "content": f"[{modele}] Résultat de {nom} : {dernier.get('content', '')}"}
        else:
            question = texte_openai(dernier.get("content"))
            outil = outil_nomme(question, requete.get("tools") or [])
            if outil:
                message = {"role": "assistant", "content": None, "tool_calls": [{
                    "id": "appel-" + uuid.uuid4().hex[:8], "type": "function",
                    "function": {"name": outil["function"]["name"],
                                 "arguments": json.dumps(arguments(question, outil))}}]}
            else:
                message = {"role": "assistant", "content": reponse_texte(modele, question)}
        fin = "tool_calls" if message.get("tool_calls") else "stop"
        self.repondre(200, {"id": "cmpl-" + uuid.uuid4().hex[:8], "object": "chat.completion", "model": modele,
                            "choices": [{"index": 0, "message": message, "finish_reason": fin}]})

    def anthropic(self, requete):
        if self.refuser_sans_cle(self.headers.get("x-api-key", "")):
            return
        modele = requete.get("model", "")
        dernier = (requete.get("messages") or [{}])[-1].get("content", "")
        prompt = dernier if isinstance(dernier, str) else "".join(b.get("text", "") for b in dernier)
        self.repondre(200, {"type": "message", "role": "assistant", "model": modele,
                            "content": [{"type": "text", "text": reponse_texte(modele, prompt)}]})

    def log_message(self, format, *args):
        print("ia :", format % args, flush=True)


if __name__ == "__main__":
    parseur = argparse.ArgumentParser(description="Substitut local d'un fournisseur d'IA")
    parseur.add_argument("--port", type=int, default=8765)
    port = parseur.parse_args().port
    print(f"Substitut IA sur http://127.0.0.1:{port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Fournisseur).serve_forever()
