#!/usr/bin/python3
"""Stand-in for the NLLB-200 (distilled 600M) ONNX export, which is 600 MB and can't be fetched
here. Writes a tiny model with the same files, inputs and outputs:

  OUT/onnx/encoder_model_quantized.onnx         input_ids, attention_mask -> last_hidden_state
  OUT/onnx/decoder_model_merged_quantized.onnx  input_ids, encoder_attention_mask,
      encoder_hidden_states, use_cache_branch, past_key_values.0.{decoder,encoder}.{key,value}
      -> logits [B,T,256206], present.0.{decoder,encoder}.{key,value}  (16 heads of 64)
  OUT/tokenizer.json                            the export's tokenizer format (Metaspace + BPE)

The decoder copies the source tokens in order and then emits </s>, so a translation through
the program's ONNX code returns its input text. Usage: /usr/bin/python3 generate.py OUT
"""
import json, os, sys
import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

VOCAB = 256206
HEADS, HEAD_DIM = 16, 64
# Words the tokenizer holds whole (the tests' sentences); anything else falls back to characters.
SENTENCES = [
    "hola mundo", "esto es una prueba", "buenos días a todos", "el perro come pan",
    "hello world", "this is a test", "good morning everyone", "the dog eats bread",
]
LANGS = ["arb_Arab", "cat_Latn", "deu_Latn", "eng_Latn", "eus_Latn", "fra_Latn", "glg_Latn", "ita_Latn",
         "jpn_Jpan", "kor_Hang", "nld_Latn", "por_Latn", "rus_Cyrl", "spa_Latn", "zho_Hans"]


def tokenizer_json():
    vocab = {"<s>": 0, "<pad>": 1, "</s>": 2, "<unk>": 3}
    merges = []
    def add(piece):
        if piece not in vocab:
            vocab[piece] = len(vocab)
    chars = sorted({c for s in SENTENCES for c in s.replace(" ", "")} | set("abcdefghijklmnopqrstuvwxyz"))
    add("▁")
    for c in chars:
        add(c)
    for s in SENTENCES:
        for word in s.split():
            piece = "▁"
            for c in word:
                merge = piece + " " + c
                if merge not in merges:
                    merges.append(merge)
                piece += c
                add(piece)
    added = [{"id": i, "content": t, "single_word": False, "lstrip": False, "rstrip": False,
              "normalized": False, "special": True} for t, i in list(vocab.items())[:4]]
    for n, code in enumerate(LANGS):
        added.append({"id": 256001 + n, "content": code, "single_word": False, "lstrip": False,
                      "rstrip": False, "normalized": False, "special": True})
    return {
        "version": "1.0", "truncation": None, "padding": None, "added_tokens": added,
        "normalizer": {"type": "NFKC"},
        "pre_tokenizer": {"type": "Metaspace", "replacement": "▁", "add_prefix_space": True},
        "post_processor": {"type": "TemplateProcessing",
                           "single": [{"SpecialToken": {"id": "eng_Latn", "type_id": 0}}, {"Sequence": {"id": "A", "type_id": 0}},
                                      {"SpecialToken": {"id": "</s>", "type_id": 0}}]},
        "decoder": {"type": "Metaspace", "replacement": "▁", "add_prefix_space": True},
        "model": {"type": "BPE", "dropout": None, "unk_token": "<unk>", "continuing_subword_prefix": None,
                  "end_of_word_suffix": None, "fuse_unk": True, "byte_fallback": False,
                  "vocab": vocab, "merges": merges},
    }


def const(name, array):
    return helper.make_node("Constant", [], [name], value=numpy_helper.from_array(np.array(array), name + "_v"))


def encoder():
    nodes = [
        helper.make_node("Cast", ["input_ids"], ["ids_f"], to=TensorProto.FLOAT),
        helper.make_node("Cast", ["attention_mask"], ["mask_f"], to=TensorProto.FLOAT),
        const("zero", np.array(0.0, dtype=np.float32)),
        helper.make_node("Mul", ["mask_f", "zero"], ["mask_zero"]),
        helper.make_node("Add", ["ids_f", "mask_zero"], ["hidden2"]),
        const("axis2", np.array([2], dtype=np.int64)),
        helper.make_node("Unsqueeze", ["hidden2", "axis2"], ["last_hidden_state"]),
    ]
    graph = helper.make_graph(nodes, "encoder",
        [helper.make_tensor_value_info("input_ids", TensorProto.INT64, ["batch", "seq"]),
         helper.make_tensor_value_info("attention_mask", TensorProto.INT64, ["batch", "seq"])],
        [helper.make_tensor_value_info("last_hidden_state", TensorProto.FLOAT, ["batch", "seq", 1])])
    return helper.make_model(graph, opset_imports=[helper.make_opsetid("", 15)], ir_version=8)


def decoder():
    kv = lambda n, s: helper.make_tensor_value_info(n, TensorProto.FLOAT, ["batch", HEADS, s, HEAD_DIM])
    inputs = [
        helper.make_tensor_value_info("input_ids", TensorProto.INT64, ["batch", "dec_seq"]),
        helper.make_tensor_value_info("encoder_attention_mask", TensorProto.INT64, ["batch", "enc_seq"]),
        helper.make_tensor_value_info("encoder_hidden_states", TensorProto.FLOAT, ["batch", "enc_seq", 1]),
        helper.make_tensor_value_info("use_cache_branch", TensorProto.BOOL, [1]),
        kv("past_key_values.0.decoder.key", "past_dec"), kv("past_key_values.0.decoder.value", "past_dec"),
        kv("past_key_values.0.encoder.key", "past_enc"), kv("past_key_values.0.encoder.value", "past_enc"),
    ]
    outputs = [
        helper.make_tensor_value_info("logits", TensorProto.FLOAT, ["batch", "dec_seq", VOCAB]),
        kv("present.0.decoder.key", "total"), kv("present.0.decoder.value", "total"),
        kv("present.0.encoder.key", "enc_seq"), kv("present.0.encoder.value", "enc_seq"),
    ]
    v = lambda *x: np.array(x, dtype=np.int64)
    zeros = numpy_helper.from_array(np.array([0.0], dtype=np.float32))
    nodes = [
        const("i0", v(0)), const("i1", v(1)), const("i2", v(2)), const("one", v(1)),
        const("heads", v(HEADS)), const("hdim", v(HEAD_DIM)), const("vocab", v(VOCAB)),
        const("onehot_values", np.array([0.0, 20.0], dtype=np.float32)),
        helper.make_node("Shape", ["input_ids"], ["ids_shape"]),
        helper.make_node("Gather", ["ids_shape", "i0"], ["B"], axis=0),
        helper.make_node("Gather", ["ids_shape", "i1"], ["T"], axis=0),
        helper.make_node("Shape", ["encoder_hidden_states"], ["enc_shape"]),
        helper.make_node("Gather", ["enc_shape", "i1"], ["S"], axis=0),
        # New decoder positions carry no data: zeros of [B, 16, T, 64] appended to the past.
        helper.make_node("Concat", ["B", "heads", "T", "hdim"], ["new_kv_shape"], axis=0),
        helper.make_node("ConstantOfShape", ["new_kv_shape"], ["new_kv"], value=zeros),
        helper.make_node("Concat", ["past_key_values.0.decoder.key", "new_kv"], ["present.0.decoder.key"], axis=2),
        helper.make_node("Concat", ["past_key_values.0.decoder.value", "new_kv"], ["present.0.decoder.value"], axis=2),
        helper.make_node("Concat", ["B", "heads", "S", "hdim"], ["enc_kv_shape"], axis=0),
        helper.make_node("ConstantOfShape", ["enc_kv_shape"], ["present.0.encoder.key"], value=zeros),
        helper.make_node("Identity", ["present.0.encoder.key"], ["present.0.encoder.value"]),
        # The decoder length L after this step is 2 + n for the n-th generated token, which copies
        # source position L - 1 (position 0 is the source language), at most the last (</s>).
        helper.make_node("Shape", ["present.0.decoder.key"], ["present_shape"]),
        helper.make_node("Gather", ["present_shape", "i2"], ["L"], axis=0),
        helper.make_node("Sub", ["L", "one"], ["pos"]),
        helper.make_node("Sub", ["S", "one"], ["last"]),
        helper.make_node("Min", ["pos", "last"], ["pos_c"]),
        helper.make_node("Gather", ["encoder_hidden_states", "pos_c"], ["token_f"], axis=1),
        helper.make_node("Cast", ["token_f"], ["token"], to=TensorProto.INT64),
        helper.make_node("OneHot", ["token", "vocab", "onehot_values"], ["onehot"], axis=-1),
        helper.make_node("Concat", ["B", "one", "vocab"], ["row_shape"], axis=0),
        helper.make_node("Reshape", ["onehot", "row_shape"], ["row"]),
        helper.make_node("Concat", ["B", "T", "vocab"], ["logits_shape"], axis=0),
        helper.make_node("Expand", ["row", "logits_shape"], ["logits"]),
    ]
    graph = helper.make_graph(nodes, "decoder_merged", inputs, outputs)
    return helper.make_model(graph, opset_imports=[helper.make_opsetid("", 15)], ir_version=8)


if __name__ == "__main__":
    out = sys.argv[1] if len(sys.argv) > 1 else "nllb-tiny"
    os.makedirs(os.path.join(out, "onnx"), exist_ok=True)
    for name, model in (("encoder_model_quantized.onnx", encoder()), ("decoder_model_merged_quantized.onnx", decoder())):
        onnx.checker.check_model(model)
        onnx.save(model, os.path.join(out, "onnx", name))
    with open(os.path.join(out, "tokenizer.json"), "w", encoding="utf-8") as f:
        json.dump(tokenizer_json(), f, ensure_ascii=False)
    print("nllb stand-in written to " + out)
